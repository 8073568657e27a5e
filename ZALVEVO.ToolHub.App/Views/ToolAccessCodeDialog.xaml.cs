/*
 * Modal dialog that asks for an access code before a tool is installed and sets IsAuthorized only
 * when the code matches. The expected value is a SHA-256 hex digest, which the constructor
 * normalizes once. Each unlock attempt, from the button or the Enter key, hashes the typed code
 * and compares the two. A wrong code keeps the dialog open and shows the error text.
 */
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Input;

namespace ZALVEVO.ToolHub.App.Views;

public partial class ToolAccessCodeDialog : Window
{
    private readonly string expectedHash;

    public string Message { get; }
    public bool IsAuthorized { get; private set; }

    public ToolAccessCodeDialog(string toolName, string expectedHash)
    {
        this.InitializeComponent();
        this.expectedHash = NormalizeHash(expectedHash);
        this.Message = "Enter the access code to install " + toolName + ".";
        this.DataContext = this;

        this.Loaded += (_, _) => this.AccessCodeBox.Focus();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        this.DialogResult = false;
        this.Close();
    }

    private void OnUnlockClick(object sender, RoutedEventArgs e)
    {
        this.TryUnlock();
    }

    private void OnAccessCodeKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        // Enter is marked handled so no other handler processes it further.
        e.Handled = true;
        this.TryUnlock();
    }

    private void TryUnlock()
    {
        var accessCode = this.AccessCodeBox.Password;
        if (!this.IsAccessCodeMatch(accessCode))
        {
            this.ErrorText.Visibility = Visibility.Visible;
            // Selecting the whole entry lets the user type the next attempt over it.
            this.AccessCodeBox.SelectAll();
            this.AccessCodeBox.Focus();
            return;
        }

        this.IsAuthorized = true;
        this.DialogResult = true;
        this.Close();
    }

    private bool IsAccessCodeMatch(string accessCode)
    {
        if (string.IsNullOrWhiteSpace(this.expectedHash))
        {
            // Tool did not declare an access policy.
            return true;
        }

        // The typed code is encoded as UTF-8 before hashing, and the lowercase hex result is
        // compared with the expected value ignoring case.
        var actualHash = ComputeSha256(accessCode ?? string.Empty);
        return string.Equals(actualHash, this.expectedHash, StringComparison.OrdinalIgnoreCase);
    }

    private static string ComputeSha256(string value)
    {
        var payload = Encoding.UTF8.GetBytes(value);
        var digest = SHA256.HashData(payload);
        return Convert.ToHexString(digest).ToLowerInvariant();
    }

    private static string NormalizeHash(string? value)
    {
        // Strips spaces, colons and dashes and lowercases the rest, so "AB:CD-EF" becomes "abcdef"
        // and digests written with separators still match.
        return (value ?? string.Empty)
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace(":", string.Empty, StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal)
            .Trim()
            .ToLowerInvariant();
    }
}
