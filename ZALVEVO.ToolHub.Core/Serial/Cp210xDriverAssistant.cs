using System.ComponentModel;
using System.Diagnostics;

namespace ZALVEVO.ToolHub.Core.Serial;

public sealed record Cp210xDriverDetection(bool IsCheckSupported, bool IsMissingDriverLikely, string? InstallerPath);

public sealed record Cp210xDriverInstallResult(Cp210xDriverInstallState State, string Message);

/// <summary>
/// Finds a Silicon Labs CP210x USB bridge (VID 10C4) that Windows lists without a working driver
/// and runs the installer shipped under the app's resources folder. Only Windows is checked.
/// </summary>
public static class Cp210xDriverAssistant
{
    private const int ErrorCancelled = 1223;
    private static readonly object promptGate = new();
    private static DateTimeOffset lastPromptAt = DateTimeOffset.MinValue;

    /// <summary>
    /// True for the errors a missing driver leads to: no port answers, or the chosen port is gone.
    /// </summary>
    public static bool IsComDetectionFailure(string? message)
    {
        return !string.IsNullOrWhiteSpace(message)
               && (message.Contains("Device not detected", StringComparison.OrdinalIgnoreCase)
                   || message.Contains("does not exist", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Lets one prompt through per cooldown window, across all views.
    /// </summary>
    public static bool TryAcquirePromptGate(TimeSpan cooldown)
    {
        lock (promptGate)
        {
            var now = DateTimeOffset.UtcNow;
            if (now - lastPromptAt < cooldown)
            {
                return false;
            }

            lastPromptAt = now;
            return true;
        }
    }

    public static async Task<Cp210xDriverDetection> DetectMissingDriverAsync()
    {
        if (!OperatingSystem.IsWindows())
        {
            return new Cp210xDriverDetection(false, false, null);
        }

        string output;
        try
        {
            // pnputil lists each connected device as a block of "Name: value" lines; a CP210x
            // without its driver shows up with the USB instance id but not as Started.
            output = await RunForOutputAsync("pnputil", "/enum-devices /connected");
        }
        catch (Exception)
        {
            return new Cp210xDriverDetection(false, false, null);
        }

        var missing = output.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split("\n\n", StringSplitOptions.RemoveEmptyEntries)
            .Any(block => block.Contains("VID_10C4", StringComparison.OrdinalIgnoreCase)
                          && !block.Contains("Started", StringComparison.OrdinalIgnoreCase));
        return new Cp210xDriverDetection(true, missing, FindInstaller());
    }

    public static async Task<Cp210xDriverInstallResult> RunInstallerAsync(string installerPath)
    {
        if (string.IsNullOrWhiteSpace(installerPath) || !File.Exists(installerPath))
        {
            return new Cp210xDriverInstallResult(Cp210xDriverInstallState.InstallerMissing, "Installer not found.");
        }

        try
        {
            // The driver installer needs elevation; declining the UAC prompt counts as cancelled.
            using var process = Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true, Verb = "runas" })
                ?? throw new InvalidOperationException("Installer did not start.");
            await process.WaitForExitAsync();
            // Silicon Labs' DPInst-based installer sets the top bit of its exit code on failure.
            return (process.ExitCode & unchecked((int)0x80000000)) == 0
                ? new Cp210xDriverInstallResult(Cp210xDriverInstallState.Completed, "Installed.")
                : new Cp210xDriverInstallResult(Cp210xDriverInstallState.Failed, $"Installer exit code 0x{process.ExitCode:X8}.");
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == ErrorCancelled)
        {
            return new Cp210xDriverInstallResult(Cp210xDriverInstallState.Cancelled, "Installation cancelled.");
        }
        catch (Exception exception)
        {
            return new Cp210xDriverInstallResult(Cp210xDriverInstallState.Failed, exception.Message);
        }
    }

    private static string? FindInstaller()
    {
        var name = Environment.Is64BitOperatingSystem ? "CP210xVCPInstaller_x64.exe" : "CP210xVCPInstaller_x86.exe";
        var path = Path.Combine(AppContext.BaseDirectory, "resources", "drivers", "cp210x", name);
        return File.Exists(path) ? path : null;
    }

    private static async Task<string> RunForOutputAsync(string fileName, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(fileName, arguments)
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        }) ?? throw new InvalidOperationException($"{fileName} did not start.");
        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        return output;
    }
}
