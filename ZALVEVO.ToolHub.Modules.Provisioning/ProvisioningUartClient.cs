/*
 * Sends one text command to a device over a serial port and returns its reply. Each send opens a
 * new 115200 8N1 port, clears its buffers, and writes the command with an XKUC+ prefix and CRLF.
 * It then polls for bytes until an OK, ERROR or WAIT marker is followed by a short quiet gap, or
 * the data stops, or the timeout runs out. This blocking work runs on the thread pool, and the
 * port is closed after every command.
 */
using System.IO.Ports;
using System.Diagnostics;
using System.Text;

namespace ZALVEVO.ToolHub.Modules.Provisioning;

/// <summary>
/// Small serial adapter for sending provisioning commands.
/// </summary>
internal sealed class ProvisioningUartClient
{
    private const int DefaultBaudRate = 115200;
    private const int ReadPollDelayMs = 20;

    public IReadOnlyList<string> GetAvailablePorts()
    {
        // Sorted ordinally and case-insensitively, so COM10 lists before COM3.
        return SerialPort.GetPortNames()
            .OrderBy(port => port, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public bool IsPortAvailable(string portName)
    {
        if (string.IsNullOrWhiteSpace(portName))
        {
            return false;
        }

        return SerialPort.GetPortNames()
            .Any(existing => string.Equals(existing, portName, StringComparison.OrdinalIgnoreCase));
    }

    public async Task<string> SendCommandAsync(string portName, string command, int timeoutMs, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(portName))
        {
            throw new ArgumentException("COM port is required.", nameof(portName));
        }

        if (string.IsNullOrWhiteSpace(command))
        {
            throw new ArgumentException("Command is required.", nameof(command));
        }

        // The timeout is forced into the range 500 to 60,000 ms; 0 becomes 500 and 90,000 becomes
        // 60,000.
        timeoutMs = Math.Clamp(timeoutMs, 500, 60_000);

        // Because the token is also passed to Task.Run, an already cancelled token skips the work
        // entirely; cancellation during the read loop surfaces as an OperationCanceledException.
        return await Task.Run(() => SendCommandSync(portName, command, timeoutMs, cancellationToken), cancellationToken);
    }

    private static SerialPort CreateSerialPort(string portName)
    {
        return new SerialPort(portName, DefaultBaudRate, Parity.None, 8, StopBits.One)
        {
            DtrEnable = false,
            RtsEnable = false,
            ReadTimeout = 1_000,
            WriteTimeout = 1_000
        };
    }

    private static string NormalizeCommand(string command)
    {
        // Trim also strips any trailing CR and LF, so "  scan\r\n" becomes "XKUC+scan" and then
        // "XKUC+scan\r\n"; a prefix that is already present, in any letter case, is kept.
        var normalized = command.Trim();
        if (!normalized.StartsWith("XKUC+", StringComparison.OrdinalIgnoreCase))
        {
            normalized = $"XKUC+{normalized}";
        }

        return normalized.EndsWith("\r\n", StringComparison.Ordinal)
            ? normalized
            : normalized.TrimEnd('\r', '\n') + "\r\n";
    }

    private static string SendCommandSync(string portName, string command, int timeoutMs, CancellationToken cancellationToken)
    {
        using var serialPort = CreateSerialPort(portName);
        serialPort.Open();

        try
        {
            // Stale bytes from an earlier exchange would otherwise be read as part of this reply;
            // a failure here is ignored and the write still goes ahead.
            serialPort.DiscardInBuffer();
            serialPort.DiscardOutBuffer();
        }
        catch
        {
        }

        serialPort.Write(NormalizeCommand(command));

        var response = ReadResponse(serialPort, timeoutMs, cancellationToken);
        if (!string.IsNullOrWhiteSpace(response))
        {
            return response;
        }

        throw new TimeoutException($"No response for '{command}' within {timeoutMs}ms.");
    }

    private static string ReadResponse(SerialPort serialPort, int timeoutMs, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        var builder = new StringBuilder();
        var buffer = new byte[2048];
        // A value of -1 means nothing has been received yet, which keeps both quiet-gap checks off
        // until the first byte arrives.
        long lastReceivedMs = -1;

        while (stopwatch.ElapsedMilliseconds < timeoutMs)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                var available = serialPort.BytesToRead;
                if (available > 0)
                {
                    var read = serialPort.Read(buffer, 0, Math.Min(buffer.Length, available));
                    builder.Append(Encoding.Default.GetString(buffer, 0, read));
                    lastReceivedMs = stopwatch.ElapsedMilliseconds;
                }
                else
                {
                    Thread.Sleep(ReadPollDelayMs);
                }
            }
            catch (TimeoutException)
            {
            }

            if (builder.Length == 0)
            {
                continue;
            }

            // After a marker, the loop waits for 140 ms with no new bytes before it stops. If the
            // last bytes arrive at 1,000 ms ending in "OK", the loop ends on the first pass at or
            // after 1,140 ms.
            if (LooksCompleted(builder.ToString()))
            {
                if (lastReceivedMs >= 0 && stopwatch.ElapsedMilliseconds - lastReceivedMs >= 140)
                {
                    break;
                }

                continue;
            }

            // Without a marker, 320 ms of silence after the last byte ends the read; if nothing
            // ever arrives, the loop runs for the full timeout and returns an empty string.
            if (lastReceivedMs >= 0 && stopwatch.ElapsedMilliseconds - lastReceivedMs >= 320)
            {
                break;
            }
        }

        return builder.ToString().TrimEnd('\0').Trim();
    }

    private static bool LooksCompleted(string response)
    {
        // CRLF is folded to LF first, so "XKUC+SCAN\r\nOK\r\n" becomes "XKUC+SCAN\nOK\n" and
        // matches the line check for OK.
        var text = response.Replace("\r\n", "\n", StringComparison.Ordinal);
        return text.Contains("\nOK\n", StringComparison.OrdinalIgnoreCase) ||
               text.EndsWith("OK", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("\nERROR\n", StringComparison.OrdinalIgnoreCase) ||
               text.EndsWith("ERROR", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("\nWAIT\n", StringComparison.OrdinalIgnoreCase) ||
               text.EndsWith("WAIT", StringComparison.OrdinalIgnoreCase);
    }
}
