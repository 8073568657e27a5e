/*
 * Drives a serial-attached device through two channels: short text commands sent straight over a
 * serial port, and a Python child process running esptool to read, write, erase or probe flash.
 * Each serial operation opens its own port and disposes it in a finally block. Each child process
 * is tracked in a lock-guarded set while it runs, so AbortActiveOperations on another thread can
 * kill processes and close ports mid-operation. The partition table is read from flash through a
 * temporary file, or loaded from a file, and parsed into 32-byte entries. Flash writes turn
 * esptool's percentage lines into progress reports.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;

namespace ZALVEVO.ToolHub.Modules.Flash;

/// <summary>
/// The Python command is fixed at construction. The service can serve several concurrent operations
/// because the active-process and active-port sets are each guarded by their own lock.
/// </summary>
internal sealed class FlashEspToolService
{
    /// <summary>
    /// SendSerialCommandAsync writes the command up to this many times, with up to
    /// SerialReadAttempts reads after each write. If every read times out, the worst case is 5 × 3
    /// × 1000 ms, or 15 seconds.
    /// </summary>
    private const int SerialRetries = 5;
    private const int SerialReadAttempts = 3;
    /// <summary>
    /// Serves as the serial read/write timeout and the per-read wait in SendSerialCommandAsync. It
    /// is also the grace period RunPythonAsync gives the output streams to close after the process
    /// exits.
    /// </summary>
    private const int SerialTimeoutMilliseconds = 1000;
    private const int SerialBaudRate = 115200;
    private const int SerialDataBits = 8;
    /// <summary>
    /// Default esptool baud rate. NormalizeEsptoolBaudRate substitutes it for any non-positive
    /// value.
    /// </summary>
    private const int EsptoolBaudRate = 460800;
    /// <summary>
    /// Together with PartitionTableSize, this defines the 4 KB flash window (0x8000–0x8FFF) that
    /// ReadPartitionTableAsync fetches.
    /// </summary>
    private const uint PartitionTableOffset = 0x8000;
    private const uint PartitionTableSize = 0x1000;
    /// <summary>
    /// Exposed only as a default through the static DefaultOtaDataOffset property.
    /// </summary>
    private const uint DefaultOtaDataOffsetValue = 0xD000;
    /// <summary>
    /// Entry layout read by ParsePartitionTable: 2-byte magic, type, subtype, 4-byte offset, 4-byte
    /// size and a 16-byte name. The last 4 bytes of each entry are not read.
    /// </summary>
    private const int PartitionEntrySize = 32;
    /// <summary>
    /// Read little-endian, so it appears as the bytes AA 50 at the start of every valid entry.
    /// </summary>
    private const ushort PartitionEntryMagic = 0x50AA;
    /// <summary>
    /// Exposed only as a default through the static DefaultOtaDataSize property.
    /// </summary>
    private const uint OtaDataSizeFallback = 0x2000;

    /// <summary>
    /// Captures the first run of non-whitespace after "p_serial:" in any case. For example,
    /// "p_serial: AB12\r\nOK" yields "AB12".
    /// </summary>
    private static readonly Regex ProductSerialRegex = new("p_serial:\\s*(\\S+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matches a percentage in parentheses. For example, "Writing at 0x00010000... (42 %)" yields
    /// 42.
    /// </summary>
    private static readonly Regex FlashPercentRegex = new("\\((\\d+)\\s*%\\)", RegexOptions.Compiled);
    /// <summary>
    /// Either the caller-supplied executable or the one found by ResolveDefaultPythonCommand.
    /// IsEmbeddedPythonRuntime inspects its path.
    /// </summary>
    private readonly string pythonExecutable;
    /// <summary>
    /// Extra arguments placed before every command line, such as "-3" when the Windows py launcher
    /// is used. Empty otherwise.
    /// </summary>
    private readonly string pythonPrefixArguments;
    /// <summary>
    /// Guards activeProcesses, which RunPythonAsync and AbortActiveOperations touch from different
    /// threads.
    /// </summary>
    private readonly object activeProcessLock = new();
    private readonly HashSet<Process> activeProcesses = new();
    /// <summary>
    /// Guards activeSerialPorts, which the serial operations and AbortActiveOperations touch from
    /// different threads.
    /// </summary>
    private readonly object activeSerialLock = new();
    private readonly HashSet<SerialPort> activeSerialPorts = new();

    /// <summary>
    /// A null or blank argument falls back to ResolveDefaultPythonCommand. An explicit executable
    /// always gets empty prefix arguments.
    /// </summary>
    public FlashEspToolService(string? pythonExecutable = null)
    {
        (this.pythonExecutable, pythonPrefixArguments) = string.IsNullOrWhiteSpace(pythonExecutable)
            ? ResolveDefaultPythonCommand()
            : (pythonExecutable, string.Empty);
    }

    /// <summary>
    /// Static defaults for callers that lack values read from a device partition table.
    /// </summary>
    public static uint DefaultOtaDataSize => OtaDataSizeFallback;
    public static uint DefaultPartitionTableFlashOffset => PartitionTableOffset;
    public static uint DefaultOtaDataOffset => DefaultOtaDataOffsetValue;

    /// <summary>
    /// Takes snapshots of both sets under their locks, then kills and closes outside the locks, so
    /// registration is not blocked while processes die. The owning methods still unregister and
    /// dispose in their own finally blocks.
    /// </summary>
    public void AbortActiveOperations()
    {
        List<Process> processes;
        lock (activeProcessLock)
        {
            processes = activeProcesses.ToList();
        }

        List<SerialPort> serialPorts;
        lock (activeSerialLock)
        {
            serialPorts = activeSerialPorts.ToList();
        }

        // Kill failures are ignored because a process can exit between the HasExited check and the
        // kill.
        foreach (var process in processes)
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }
            }
            catch
            {
            }
        }

        // Closing a port makes a pending read in SendSerialCommandAsync fail. If the caller's
        // token is cancelled, that failure becomes OperationCanceledException. Otherwise, the
        // calling method's general catch turns it into its failure result.
        foreach (var serialPort in serialPorts)
        {
            try
            {
                if (serialPort.IsOpen)
                {
                    serialPort.Close();
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Sorts ordinally, ignoring case, so "COM10" comes before "COM3" because '1' sorts before '3'.
    /// </summary>
    public IReadOnlyList<string> GetAvailablePorts()
    {
        return SerialPort.GetPortNames()
            .OrderBy(port => port, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Checks against the names present right now, ignoring case. Null or blank names are never
    /// available.
    /// </summary>
    public bool IsPortAvailable(string? portName)
    {
        if (string.IsNullOrWhiteSpace(portName))
        {
            return false;
        }

        return SerialPort.GetPortNames().Any(existing =>
            string.Equals(existing, portName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Success needs exit code 0 and non-empty stdout from the import check. Otherwise, pip is
    /// tried, unless the embedded runtime is in use. Cancellation propagates. Any other exception,
    /// such as a failure to start Python, is logged and returns false.
    /// </summary>
    public async Task<bool> EnsureEsptoolInstalledAsync(CancellationToken cancellationToken, Action<string>? log = null)
    {
        try
        {
            var importCheck = await RunPythonAsync("-c \"import esptool; print(esptool.__version__)\"", null, null, cancellationToken);
            if (importCheck.ExitCode == 0 && !string.IsNullOrWhiteSpace(importCheck.StandardOutput))
            {
                return true;
            }

            // No pip install is attempted in the embedded runtime. The import error detail is
            // logged and the method gives up.
            if (IsEmbeddedPythonRuntime())
            {
                var detail = string.IsNullOrWhiteSpace(importCheck.StandardError)
                    ? importCheck.StandardOutput
                    : importCheck.StandardError;
                log?.Invoke("Embedded esptool runtime is not ready: " + detail.Trim());
                return false;
            }

            log?.Invoke("esptool not found. Installing...");

            var install = await RunPythonAsync("-m pip install esptool", null, null, cancellationToken);
            if (install.ExitCode != 0)
            {
                var error = string.IsNullOrWhiteSpace(install.StandardError) ? install.StandardOutput : install.StandardError;
                log?.Invoke("esptool installation failed: " + error.Trim());
                return false;
            }

            log?.Invoke("esptool installed successfully.");
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            log?.Invoke("Unable to prepare esptool: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Sends the info query and parses "mac:", "sw_ver:" and "partition_addr:" lines from the
    /// reply. Fields absent from the reply stay empty or 0. Returns null for a blank port, a reply
    /// with no OK, or any non-cancellation error.
    /// </summary>
    public async Task<DeviceInfo?> ReadDeviceInfoAsync(string comPort, CancellationToken cancellationToken, Action<string>? uartLog = null)
    {
        if (string.IsNullOrWhiteSpace(comPort))
        {
            return null;
        }

        SerialPort? serialPort = null;
        try
        {
            serialPort = CreateSerialPort(comPort);
            // Registered before Open so AbortActiveOperations can close the port even while it is
            // opening or waiting for a reply.
            RegisterSerialPort(serialPort);
            serialPort.Open();

            uartLog?.Invoke($"> [{comPort}] XKUC+INFO?");
            var (success, output) = await SendSerialCommandAsync(serialPort, "XKUC+INFO?\r", cancellationToken);
            if (!string.IsNullOrWhiteSpace(output))
            {
                uartLog?.Invoke($"[{comPort}] {output}");
            }

            if (!success)
            {
                return null;
            }

            string mac = string.Empty;
            string swVer = string.Empty;
            uint partitionAddr = 0;

            // "\r\n" is listed first so a CRLF pair splits once instead of leaving a stray "\r".
            // Empty lines are dropped.
            var lines = output.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var raw in lines)
            {
                var normalized = raw.Trim();
                if (normalized.StartsWith("mac:", StringComparison.OrdinalIgnoreCase))
                {
                    mac = normalized.Substring("mac:".Length).Trim();
                    continue;
                }

                if (normalized.StartsWith("sw_ver:", StringComparison.OrdinalIgnoreCase))
                {
                    swVer = normalized.Substring("sw_ver:".Length).Trim();
                    continue;
                }

                if (normalized.StartsWith("partition_addr:", StringComparison.OrdinalIgnoreCase))
                {
                    var partitionAddrValue = normalized.Substring("partition_addr:".Length).Trim();
                    // Accepts hex with or without a 0x prefix. For example, "partition_addr:
                    // 0x10000" gives 65536. An unparsable value leaves partitionAddr at 0.
                    if (partitionAddrValue.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                    {
                        partitionAddrValue = partitionAddrValue.Substring(2);
                    }

                    if (uint.TryParse(partitionAddrValue, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var parsedAddr))
                    {
                        partitionAddr = parsedAddr;
                    }

                    continue;
                }

                // Fallback for a bare colon-separated hex line. It applies only while no MAC is
                // known yet, and a later "mac:" line still overwrites it.
                if (string.IsNullOrWhiteSpace(mac) && TryExtractMacAddress(normalized, out var macCandidate))
                {
                    mac = macCandidate;
                }
            }

            return new DeviceInfo(mac, swVer, partitionAddr);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return null;
        }
        finally
        {
            if (serialPort is not null)
            {
                UnregisterSerialPort(serialPort);
                serialPort.Dispose();
            }
        }
    }

    /// <summary>
    /// Every colon-separated part must be exactly two hex digits, and there must be at least six
    /// parts. Extra leading parts are dropped. For example, "aa:bb:cc:dd:ee:ff:01" becomes
    /// "BB:CC:DD:EE:FF:01". A line such as "OK" fails because 'O' is not hex.
    /// </summary>
    private static bool TryExtractMacAddress(string line, out string mac)
    {
        mac = string.Empty;
        if (string.IsNullOrWhiteSpace(line))
        {
            return false;
        }

        var parts = line.Trim().Split(':', StringSplitOptions.TrimEntries);
        var values = new List<string>(parts.Length);
        foreach (var part in parts)
        {
            if (part.Length == 2 && byte.TryParse(part, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _))
            {
                values.Add(part.ToUpperInvariant());
            }
            else
            {
                return false;
            }
        }

        if (values.Count < 6)
        {
            return false;
        }

        IReadOnlyList<string> macBytes = values.Count == 6
            ? values
            : values.Skip(values.Count - 6).ToArray();
        mac = string.Join(':', macBytes);
        return true;
    }

    /// <summary>
    /// Returns the captured serial, or an empty string for a blank port, a reply without OK, no
    /// regex match, or any non-cancellation error.
    /// </summary>
    public async Task<string> ReadProductSerialAsync(string comPort, CancellationToken cancellationToken, Action<string>? uartLog = null)
    {
        if (string.IsNullOrWhiteSpace(comPort))
        {
            return string.Empty;
        }

        SerialPort? serialPort = null;
        try
        {
            serialPort = CreateSerialPort(comPort);
            RegisterSerialPort(serialPort);
            serialPort.Open();

            uartLog?.Invoke($"> [{comPort}] XKUC+PSERIAL?");
            var (success, output) = await SendSerialCommandAsync(serialPort, "XKUC+PSERIAL?\r", cancellationToken);
            if (!string.IsNullOrWhiteSpace(output))
            {
                uartLog?.Invoke($"[{comPort}] {output}");
            }

            if (!success)
            {
                return string.Empty;
            }

            // The regex runs over the whole reply, including the OK line, and takes only the first
            // match.
            var match = ProductSerialRegex.Match(output);
            return match.Success ? match.Groups[1].Value.Trim() : string.Empty;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return string.Empty;
        }
        finally
        {
            if (serialPort is not null)
            {
                UnregisterSerialPort(serialPort);
                serialPort.Dispose();
            }
        }
    }

    /// <summary>
    /// Sends level 3 to enable the LED test and 0 to disable it. Returns true only when the reply
    /// contained OK.
    /// </summary>
    public async Task<bool> SendLedTestAsync(string comPort, bool enabled, CancellationToken cancellationToken, Action<string>? uartLog = null)
    {
        if (string.IsNullOrWhiteSpace(comPort))
        {
            return false;
        }

        SerialPort? serialPort = null;
        try
        {
            serialPort = CreateSerialPort(comPort);
            RegisterSerialPort(serialPort);
            serialPort.Open();

            var command = enabled ? "XKUC+SETLEDTEST,3\r" : "XKUC+SETLEDTEST,0\r";
            uartLog?.Invoke($"> [{comPort}] {command.Trim()}");
            var (success, output) = await SendSerialCommandAsync(serialPort, command, cancellationToken);
            if (!string.IsNullOrWhiteSpace(output))
            {
                uartLog?.Invoke($"[{comPort}] {output}");
            }

            return success;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return false;
        }
        finally
        {
            if (serialPort is not null)
            {
                UnregisterSerialPort(serialPort);
                serialPort.Dispose();
            }
        }
    }

    /// <summary>
    /// Fetches the 4 KB table region through ReadFlashAsync. Returns null if the read fails or
    /// returns less than one entry.
    /// </summary>
    public async Task<PartitionTableInfo?> ReadPartitionTableAsync(string comPort, CancellationToken cancellationToken, int baudRate = EsptoolBaudRate)
    {
        var partitionTableBytes = await ReadFlashAsync(comPort, PartitionTableOffset, PartitionTableSize, cancellationToken, baudRate);
        if (partitionTableBytes is null || partitionTableBytes.Length < PartitionEntrySize)
        {
            return null;
        }

        return ParsePartitionTable(partitionTableBytes);
    }

    /// <summary>
    /// Same parse as the flash variant, applied to a file's bytes. Returns null for a missing path
    /// or a file shorter than one entry.
    /// </summary>
    public async Task<PartitionTableInfo?> ReadPartitionTableFromFileAsync(string? partitionTablePath, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(partitionTablePath) || !File.Exists(partitionTablePath))
        {
            return null;
        }

        var bytes = await File.ReadAllBytesAsync(partitionTablePath, cancellationToken);
        if (bytes.Length < PartitionEntrySize)
        {
            return null;
        }

        return ParsePartitionTable(bytes);
    }

    /// <summary>
    /// Writes one image at the given offset in a single esptool run with fixed flash mode, size and
    /// frequency. Progress goes 0, then each changed percentage, then 100 on success.
    /// </summary>
    public async Task<bool> FlashFactoryAsync(
        string comPort,
        uint offset,
        string? payloadPath,
        IProgress<int>? progress,
        Action<string>? logOutput,
        CancellationToken cancellationToken,
        int baudRate = EsptoolBaudRate)
    {
        if (string.IsNullOrWhiteSpace(comPort) || string.IsNullOrWhiteSpace(payloadPath) || !File.Exists(payloadPath))
        {
            return false;
        }

        progress?.Report(0);
        var lastReported = -1;
        var resolvedBaudRate = NormalizeEsptoolBaudRate(baudRate);
        // Offset is formatted as hex, so 65536 becomes "0x10000". Port and path are quoted to
        // survive spaces.
        var args = $"-m esptool --chip esp32s3 --port \"{comPort}\" --baud {resolvedBaudRate} " +
                   "--before default_reset --after hard_reset write_flash --flash_mode dio --flash_size 16MB --flash_freq 80m " +
                   $"0x{offset:X} \"{payloadPath}\"";

        // These callbacks run on the process's output event threads, not the caller's, and they
        // share lastReported through the closure.
        var result = await RunPythonAsync(args,
            line =>
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    return;
                }

                var match = FlashPercentRegex.Match(line);
                if (match.Success && int.TryParse(match.Groups[1].Value, out var percent))
                {
                    percent = Math.Clamp(percent, 0, 100);
                    if (percent != lastReported)
                    {
                        lastReported = percent;
                        progress?.Report(percent);
                    }
                }

                // Only these milestone lines from stdout are logged. Every non-blank stderr line
                // is logged.
                if (line.Contains("Writing at", StringComparison.OrdinalIgnoreCase)
                    || line.Contains("Hash of data verified", StringComparison.OrdinalIgnoreCase)
                    || line.Contains("Hard resetting", StringComparison.OrdinalIgnoreCase)
                    || line.Contains("Could not open", StringComparison.OrdinalIgnoreCase))
                {
                    logOutput?.Invoke(line.Trim());
                }
            },
            line =>
            {
                if (!string.IsNullOrWhiteSpace(line))
                {
                    logOutput?.Invoke(line.Trim());
                }
            },
            cancellationToken);

        // Prefers stderr as the failure detail and uses stdout only when stderr is blank.
        if (result.ExitCode != 0)
        {
            var failureDetail = string.IsNullOrWhiteSpace(result.StandardError)
                ? result.StandardOutput
                : result.StandardError;
            if (!string.IsNullOrWhiteSpace(failureDetail))
            {
                logOutput?.Invoke(failureDetail.Trim());
            }

            return false;
        }

        progress?.Report(100);
        return true;
    }

    /// <summary>
    /// A zero size is rejected before esptool runs. Offset and size are passed as hex, and success
    /// is judged by exit code alone.
    /// </summary>
    public async Task<bool> EraseRegionAsync(string comPort, uint offset, uint size, CancellationToken cancellationToken, int baudRate = EsptoolBaudRate)
    {
        if (string.IsNullOrWhiteSpace(comPort) || size == 0)
        {
            return false;
        }

        var resolvedBaudRate = NormalizeEsptoolBaudRate(baudRate);
        var args = $"-m esptool --chip esp32s3 --port \"{comPort}\" --baud {resolvedBaudRate} erase_region 0x{offset:X} 0x{size:X}";
        var result = await RunPythonAsync(args, null, null, cancellationToken);
        return result.ExitCode == 0;
    }

    /// <summary>
    /// Erases the whole chip. Success is judged by the esptool exit code alone.
    /// </summary>
    public async Task<bool> EraseFlashAsync(string comPort, CancellationToken cancellationToken, int baudRate = EsptoolBaudRate)
    {
        if (string.IsNullOrWhiteSpace(comPort))
        {
            return false;
        }

        var resolvedBaudRate = NormalizeEsptoolBaudRate(baudRate);
        var args = $"-m esptool --chip esp32s3 --port \"{comPort}\" --baud {resolvedBaudRate} erase_flash";
        var result = await RunPythonAsync(args, null, null, cancellationToken);
        return result.ExitCode == 0;
    }

    /// <summary>
    /// Runs a lightweight chip query only to see whether esptool can connect at this baud rate.
    /// </summary>
    public async Task<bool> ProbeEsptoolConnectionAsync(string comPort, CancellationToken cancellationToken, int baudRate = EsptoolBaudRate)
    {
        if (string.IsNullOrWhiteSpace(comPort))
        {
            return false;
        }

        var resolvedBaudRate = NormalizeEsptoolBaudRate(baudRate);
        var args = $"-m esptool --chip esp32s3 --port \"{comPort}\" --baud {resolvedBaudRate} chip_id";
        var result = await RunPythonAsync(args, null, null, cancellationToken);
        return result.ExitCode == 0;
    }

    /// <summary>
    /// Writes every segment in one esptool run, sorted by offset. A blank or missing segment path
    /// aborts before anything runs. The segments' file sizes turn esptool's per-segment percentages
    /// into one overall figure.
    /// </summary>
    public async Task<bool> WriteFlashSegmentsAsync(
        string comPort,
        IReadOnlyList<FlashSegment> segments,
        IProgress<int>? progress,
        Action<string>? logOutput,
        CancellationToken cancellationToken,
        int baudRate = EsptoolBaudRate)
    {
        if (string.IsNullOrWhiteSpace(comPort) || segments.Count == 0)
        {
            return false;
        }

        var validSegments = new List<FlashSegment>(segments.Count);
        foreach (var segment in segments.OrderBy(static segment => segment.Offset))
        {
            if (string.IsNullOrWhiteSpace(segment.FilePath) || !File.Exists(segment.FilePath))
            {
                logOutput?.Invoke("Missing flash segment file: " + segment.FilePath);
                return false;
            }

            validSegments.Add(segment);
        }

        if (validSegments.Count == 0)
        {
            return false;
        }

        var resolvedBaudRate = NormalizeEsptoolBaudRate(baudRate);
        var segmentPairs = string.Join(" ", validSegments.Select(segment => $"0x{segment.Offset:X} \"{segment.FilePath}\""));
        var args = $"-m esptool --chip esp32s3 --port \"{comPort}\" --baud {resolvedBaudRate} " +
                   "--before default_reset --after hard_reset write_flash --flash_mode dio --flash_size 16MB --flash_freq 80m " +
                   segmentPairs;

        // Each segment's size is at least 1 byte so empty files still occupy a slot. For files of
        // 100 KB and 300 KB, starts are 0 and 100 KB and the total is 400 KB.
        var segmentStartBytes = new long[validSegments.Count];
        var segmentSizes = new long[validSegments.Count];
        long totalBytes = 0;
        for (var i = 0; i < validSegments.Count; i++)
        {
            segmentStartBytes[i] = totalBytes;
            var size = Math.Max(new FileInfo(validSegments[i].FilePath).Length, 1L);
            segmentSizes[i] = size;
            totalBytes += size;
        }

        progress?.Report(0);
        var lastReported = -1;
        var currentSegmentIndex = 0;
        var lastSegmentPercent = -1;

        var result = await RunPythonAsync(args,
            line =>
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    return;
                }

                var match = FlashPercentRegex.Match(line);
                if (match.Success && int.TryParse(match.Groups[1].Value, out var percent))
                {
                    percent = Math.Clamp(percent, 0, 100);
                    // esptool restarts its percentage for each file. A drop of more than 5 points
                    // marks the next segment: 100 then 3 advances, while 40 then 37 does not. The
                    // index never passes the last segment.
                    if (validSegments.Count > 1 && lastSegmentPercent >= 0 && percent + 5 < lastSegmentPercent && currentSegmentIndex < validSegments.Count - 1)
                    {
                        currentSegmentIndex++;
                    }

                    lastSegmentPercent = percent;
                    int overallPercent;
                    if (validSegments.Count > 1)
                    {
                        var segmentStart = segmentStartBytes[currentSegmentIndex];
                        var segmentSize = segmentSizes[currentSegmentIndex];
                        // Example: halfway through the second segment above gives (100 + 150) ×
                        // 100 / 400 = 62.5. Rounding away from zero makes that 63.
                        overallPercent = (int)Math.Round(
                            (segmentStart + (segmentSize * (percent / 100.0))) * 100.0 / Math.Max(totalBytes, 1),
                            MidpointRounding.AwayFromZero);
                    }
                    else
                    {
                        overallPercent = percent;
                    }

                    overallPercent = Math.Clamp(overallPercent, 0, 100);
                    // Keeps overall progress from moving backward if a drop was misjudged or a
                    // segment restarts.
                    if (overallPercent < lastReported)
                    {
                        overallPercent = lastReported;
                    }

                    if (overallPercent != lastReported)
                    {
                        lastReported = overallPercent;
                        progress?.Report(overallPercent);
                    }
                }

                if (line.Contains("Writing at", StringComparison.OrdinalIgnoreCase)
                    || line.Contains("Hash of data verified", StringComparison.OrdinalIgnoreCase)
                    || line.Contains("Hard resetting", StringComparison.OrdinalIgnoreCase)
                    || line.Contains("Could not open", StringComparison.OrdinalIgnoreCase))
                {
                    logOutput?.Invoke(line.Trim());
                }
            },
            line =>
            {
                if (!string.IsNullOrWhiteSpace(line))
                {
                    logOutput?.Invoke(line.Trim());
                }
            },
            cancellationToken);

        if (result.ExitCode != 0)
        {
            var failureDetail = string.IsNullOrWhiteSpace(result.StandardError)
                ? result.StandardOutput
                : result.StandardError;
            if (!string.IsNullOrWhiteSpace(failureDetail))
            {
                logOutput?.Invoke(failureDetail.Trim());
            }

            return false;
        }

        progress?.Report(100);
        return true;
    }

    /// <summary>
    /// esptool dumps the region to a uniquely named temp file, which is read back. The file is
    /// deleted in finally even on failure or cancellation, and delete errors are ignored.
    /// </summary>
    private async Task<byte[]?> ReadFlashAsync(string comPort, uint offset, uint size, CancellationToken cancellationToken, int baudRate = EsptoolBaudRate)
    {
        if (string.IsNullOrWhiteSpace(comPort))
        {
            return null;
        }

        var tempPath = Path.Combine(Path.GetTempPath(), $"read_flash_{Guid.NewGuid():N}.bin");
        try
        {
            var resolvedBaudRate = NormalizeEsptoolBaudRate(baudRate);
            var args =
                $"-m esptool --chip esp32s3 --port \"{comPort}\" --baud {resolvedBaudRate} " +
                $"read_flash 0x{offset:X} 0x{size:X} \"{tempPath}\"";

            var result = await RunPythonAsync(args, null, null, cancellationToken);
            if (result.ExitCode != 0 || !File.Exists(tempPath))
            {
                return null;
            }

            return await File.ReadAllBytesAsync(tempPath, cancellationToken);
        }
        finally
        {
            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Opens at 115200 baud, 8 data bits, no parity, 1 stop bit, with DTR and RTS deasserted. The
    /// 1-second timeouts bound any blocking Write or Read.
    /// </summary>
    private static SerialPort CreateSerialPort(string comPort)
    {
        return new SerialPort(
            comPort,
            SerialBaudRate,
            Parity.None,
            SerialDataBits,
            StopBits.One)
        {
            DtrEnable = false,
            RtsEnable = false,
            ReadTimeout = SerialTimeoutMilliseconds,
            WriteTimeout = SerialTimeoutMilliseconds
        };
    }

    /// <summary>
    /// Only non-positive values are replaced. Any positive rate, such as 921600, is passed through
    /// unchanged.
    /// </summary>
    private static int NormalizeEsptoolBaudRate(int baudRate)
    {
        if (baudRate <= 0)
        {
            return EsptoolBaudRate;
        }

        return baudRate;
    }

    /// <summary>
    /// Walks 32-byte entries from the start and stops at the first entry whose magic is not 0x50AA,
    /// for example erased 0xFFFF bytes. Names are ASCII with trailing NULs trimmed. A later entry
    /// with a matching name replaces an earlier one. Returns null when the very first entry is
    /// invalid.
    /// </summary>
    private static PartitionTableInfo? ParsePartitionTable(byte[] tableBytes)
    {
        var entries = new List<PartitionEntry>();
        PartitionEntry? factory = null;
        PartitionEntry? otaData = null;
        PartitionEntry? ota0 = null;

        // The bound check skips a trailing fragment shorter than 32 bytes instead of reading past
        // the array.
        for (var offset = 0; offset + PartitionEntrySize <= tableBytes.Length; offset += PartitionEntrySize)
        {
            var magic = BinaryPrimitives.ReadUInt16LittleEndian(tableBytes.AsSpan(offset, 2));
            if (magic != PartitionEntryMagic)
            {
                break;
            }

            var type = tableBytes[offset + 2];
            var subType = tableBytes[offset + 3];
            var addr = BinaryPrimitives.ReadUInt32LittleEndian(tableBytes.AsSpan(offset + 4, 4));
            var size = BinaryPrimitives.ReadUInt32LittleEndian(tableBytes.AsSpan(offset + 8, 4));
            var name = Encoding.ASCII
                .GetString(tableBytes, offset + 12, 16)
                .TrimEnd('\0');

            var entry = new PartitionEntry(name, addr, size, type, subType);
            entries.Add(entry);

            if (name.Equals("factory", StringComparison.OrdinalIgnoreCase))
            {
                factory = entry;
            }
            else if (name.Equals("otadata", StringComparison.OrdinalIgnoreCase))
            {
                otaData = entry;
            }
            else if (name.Equals("ota_0", StringComparison.OrdinalIgnoreCase))
            {
                ota0 = entry;
            }
        }

        return entries.Count == 0 ? null : new PartitionTableInfo(entries, factory, otaData, ota0);
    }

    /// <summary>
    /// Tries the embedded interpreter under the application folder first. On Windows it then
    /// prefers the py launcher with "-3" and otherwise uses "python". Other systems use "python3".
    /// </summary>
    private static (string FileName, string Arguments) ResolveDefaultPythonCommand()
    {
        var embeddedPython = Path.Combine(
            AppContext.BaseDirectory,
            "resources",
            "python-3.12.5-embed-amd64",
            "python.exe");
        if (File.Exists(embeddedPython))
        {
            return (embeddedPython, string.Empty);
        }

        if (OperatingSystem.IsWindows())
        {
            if (CommandExistsOnPath("py.exe") || CommandExistsOnPath("py"))
            {
                return ("py", "-3");
            }

            return ("python", string.Empty);
        }

        return ("python3", string.Empty);
    }

    /// <summary>
    /// Looks for the file in each PATH directory. On Windows it also tries the name with ".exe"
    /// appended. Directory entries that throw are skipped.
    /// </summary>
    private static bool CommandExistsOnPath(string fileName)
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        foreach (var segment in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var dir = segment.Trim();
            if (string.IsNullOrWhiteSpace(dir))
            {
                continue;
            }

            try
            {
                var candidate = Path.Combine(dir, fileName);
                if (File.Exists(candidate))
                {
                    return true;
                }

                if (OperatingSystem.IsWindows() &&
                    !fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    var withExe = fileName + ".exe";
                    if (File.Exists(Path.Combine(dir, withExe)))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }
        }

        return false;
    }

    /// <summary>
    /// A prefix match on the embedded runtime folder. An executable passed to the constructor from
    /// inside that folder also counts as embedded.
    /// </summary>
    private bool IsEmbeddedPythonRuntime()
    {
        var embeddedPython = Path.Combine(
            AppContext.BaseDirectory,
            "resources",
            "python-3.12.5-embed-amd64");
        return pythonExecutable.StartsWith(embeddedPython, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each outer retry rewrites the command, then reads up to three times. Success requires "OK"
    /// somewhere in the text gathered since that write, and only that retry's text is returned.
    /// After all retries fail, everything read across retries is returned with false.
    /// </summary>
    private async Task<(bool Success, string Output)> SendSerialCommandAsync(SerialPort serialPort, string command, CancellationToken cancellationToken)
    {
        var allOutput = new StringBuilder();
        var buffer = new byte[1024];
        // A carriage return is appended only if missing. WriteLine then also sends the port's
        // NewLine after it.
        var commandText = command.EndsWith("\r", StringComparison.Ordinal) ? command : command + "\r";

        // Declared outside both loops so a pending read survives into the next attempt or retry.
        Task<int>? readTask = null;
        for (var retry = 0; retry < SerialRetries; retry++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            serialPort.WriteLine(commandText);

            var retryBuffer = new StringBuilder();
            for (var attempt = 0; attempt < SerialReadAttempts; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    readTask ??= serialPort.BaseStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken);
                    var timeoutTask = Task.Delay(SerialTimeoutMilliseconds, cancellationToken);

                    // The read is raced against a separate delay so a stalled read does not block
                    // past the timeout; a timed-out read task is left pending and the next attempt
                    // waits on it again, so a late reply is not taken by an orphaned read.
                    var completed = await Task.WhenAny(readTask, timeoutTask);
                    if (completed == timeoutTask)
                    {
                        continue;
                    }

                    // Result cannot block here because WhenAny showed this task completed.
                    // Clearing it makes the next attempt start a fresh read.
                    var read = readTask.Result;
                    readTask = null;
                    // A zero-byte read counts as an attempt with no data and skips the pause
                    // below.
                    if (read <= 0)
                    {
                        continue;
                    }

                    var part = Encoding.ASCII.GetString(buffer, 0, read);
                    retryBuffer.Append(part);
                    allOutput.Append(part);

                    var text = retryBuffer.ToString();
                    // A case-insensitive substring check, so "OK" anywhere in the accumulated text
                    // counts as success, even split across reads.
                    if (text.Contains("OK", StringComparison.OrdinalIgnoreCase))
                    {
                        return (true, text);
                    }
                }
                catch (TimeoutException)
                {
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (InvalidOperationException) when (cancellationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException(cancellationToken);
                }
                catch (IOException) when (cancellationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException(cancellationToken);
                }

                // Reached after a chunk without OK or a swallowed TimeoutException. A timed-out
                // read skips this pause through continue.
                await Task.Delay(SerialTimeoutMilliseconds, cancellationToken);
            }
        }

        return (false, allOutput.ToString());
    }

    private readonly record struct ProcessResult(int ExitCode, string StandardOutput, string StandardError);

    /// <summary>
    /// Runs Python with the prefix arguments and redirected streams. Every line is collected and
    /// also forwarded to the optional callbacks, which run on event threads. A null line marks the
    /// end of a stream.
    /// </summary>
    private async Task<ProcessResult> RunPythonAsync(string arguments, Action<string>? outputLine, Action<string>? errorLine, CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = pythonExecutable,
            Arguments = string.IsNullOrWhiteSpace(pythonPrefixArguments)
                ? arguments
                : pythonPrefixArguments + " " + arguments,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using var process = new Process
        {
            StartInfo = startInfo,
            EnableRaisingEvents = true
        };
        var outputBuilder = new StringBuilder();
        var errorBuilder = new StringBuilder();
        var outputClosedSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var errorClosedSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data is null)
            {
                outputClosedSource.TrySetResult(true);
                return;
            }

            outputBuilder.AppendLine(e.Data);
            outputLine?.Invoke(e.Data);
        };
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null)
            {
                errorClosedSource.TrySetResult(true);
                return;
            }

            errorBuilder.AppendLine(e.Data);
            errorLine?.Invoke(e.Data);
        };

        try
        {
            // Any start failure, including a missing executable, surfaces as an
            // InvalidOperationException naming the executable. EnsureEsptoolInstalledAsync logs
            // it, and the other callers let it propagate.
            if (!process.Start())
            {
                throw new InvalidOperationException("Unable to start python process.");
            }

            RegisterProcess(process);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to start python process '{pythonExecutable}': {ex.Message}", ex);
        }

        // Asynchronous line reading can only begin after Start and must begin before waiting, or a
        // full pipe could stall the process.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        try
        {
            // On cancellation the whole process tree is killed before the exception is rethrown.
            // Unregistering happens on every path.
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }
            }
            catch
            {
            }

            throw;
        }
        finally
        {
            UnregisterProcess(process);
        }

        // Waits at most SerialTimeoutMilliseconds for both streams to signal their end, so
        // trailing lines are captured but a stuck stream cannot hang the call. Lines arriving
        // later are not in the result.
        await Task.WhenAny(
            Task.WhenAll(outputClosedSource.Task, errorClosedSource.Task),
            Task.Delay(SerialTimeoutMilliseconds));

        return new ProcessResult(process.ExitCode, outputBuilder.ToString(), errorBuilder.ToString());
    }

    /// <summary>
    /// Pairs with UnregisterProcess in RunPythonAsync's finally, so the set holds only processes
    /// still being awaited.
    /// </summary>
    private void RegisterProcess(Process process)
    {
        lock (activeProcessLock)
        {
            activeProcesses.Add(process);
        }
    }

    private void UnregisterProcess(Process process)
    {
        lock (activeProcessLock)
        {
            activeProcesses.Remove(process);
        }
    }

    /// <summary>
    /// Called before Open in each serial method and paired with UnregisterSerialPort in its
    /// finally, so AbortActiveOperations sees only ports still in use.
    /// </summary>
    private void RegisterSerialPort(SerialPort serialPort)
    {
        lock (activeSerialLock)
        {
            activeSerialPorts.Add(serialPort);
        }
    }

    private void UnregisterSerialPort(SerialPort serialPort)
    {
        lock (activeSerialLock)
        {
            activeSerialPorts.Remove(serialPort);
        }
    }
}
