/*
 * Runs a Python script from the stubs directory as a child process with its standard output
 * redirected. The constructor blocks until the first line arrives. StubsDirectory is resolved
 * once, by walking up from the test binaries' folder, and is also set as PYTHONPATH for the child.
 * Dispose kills the whole process tree before releasing the Process.
 */
using System.Diagnostics;

namespace ZALVEVO.ToolHub.Tests;

/// <summary>
/// Starts a stand-in from stubs/ with python3, reads the first line it prints (its port path or
/// address) and ends it on Dispose.
/// </summary>
internal sealed class StandInProcess : IDisposable
{
    private readonly Process process;

    public StandInProcess(string script, params string[] arguments)
    {
        var startInfo = new ProcessStartInfo("python3")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        // The script path comes first, followed by the arguments in order. ArgumentList passes
        // each one as a separate argument without shell quoting.
        startInfo.ArgumentList.Add(Path.Combine(StubsDirectory, script));
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        startInfo.Environment["PYTHONPATH"] = StubsDirectory;
        process = Process.Start(startInfo)!;
        // Waits at most 20 seconds, after which WaitAsync throws TimeoutException out of the
        // constructor. A null line means output ended because the script exited first.
        var firstLine = process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(20)).GetAwaiter().GetResult();
        Address = firstLine ?? throw new InvalidOperationException(script + " ended before it printed its address.");
    }

    public static string StubsDirectory { get; } = FindStubsDirectory();

    /// <summary>
    /// The first line the stand-in printed.
    /// </summary>
    public string Address { get; }

    public void Dispose()
    {
        try
        {
            // Killing the tree also ends any children the script started. An
            // InvalidOperationException here is ignored so that disposal still reaches
            // process.Dispose.
            process.Kill(entireProcessTree: true);
            process.WaitForExit(5000);
        }
        catch (InvalidOperationException)
        {
        }

        process.Dispose();
    }

    private static string FindStubsDirectory()
    {
        // The nearest ancestor that contains a stubs folder wins; reaching the filesystem root
        // without a match throws.
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
        {
            var candidate = Path.Combine(directory.FullName, "stubs");
            if (Directory.Exists(candidate))
            {
                return candidate;
            }
        }

        throw new DirectoryNotFoundException("stubs/ not found above " + AppContext.BaseDirectory);
    }
}
