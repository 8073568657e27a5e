/*
 * Drives ProvisioningUartClient against the device script over its port path. The tests cover a
 * normal multi-line reply, an ERROR reply that ends the read early, a port that never answers, and
 * argument checks that run before any port is opened.
 */
using System.Diagnostics;
using ZALVEVO.ToolHub.Modules.Provisioning;

namespace ZALVEVO.ToolHub.Tests.Provisioning;

public sealed class ProvisioningUartClientTests
{
    private readonly ProvisioningUartClient client = new();

    [Fact]
    public async Task CommandWithoutPrefixIsSentAsXkucAndTheWholeReplyComesBack()
    {
        using var device = new StandInProcess("xk_device.py", "--mac", "AA:BB:CC:DD:EE:07", "--version", "1.2.3");

        // INFO? is sent without a prefix and still gets answered. The reply keeps its CRLF line
        // breaks and ends with OK.
        var reply = await client.SendCommandAsync(device.Address, "INFO?", 5000, CancellationToken.None);

        Assert.Equal("mac: AA:BB:CC:DD:EE:07\r\nsw_ver: 1.2.3\r\npartition_addr: 0x0\r\nOK", reply);
    }

    [Fact]
    public async Task ErrorReplyEndsTheReadLongBeforeTheTimeout()
    {
        using var device = new StandInProcess("xk_device.py");
        var stopwatch = Stopwatch.StartNew();

        var reply = await client.SendCommandAsync(device.Address, "XKUC+NOSUCHCOMMAND", 10_000, CancellationToken.None);

        Assert.Equal("ERROR", reply);
        // The limit is 10 s but the check allows under 5 s, so waiting out even half the timeout
        // fails the test.
        Assert.True(stopwatch.ElapsedMilliseconds < 5000, $"took {stopwatch.ElapsedMilliseconds} ms");
    }

    [Fact]
    public async Task PortThatNeverAnswersEndsInTimeout()
    {
        using var device = new StandInProcess("xk_device.py", "--silent");

        // With --silent the device never answers, so the 500 ms limit must end in
        // TimeoutException.
        await Assert.ThrowsAsync<TimeoutException>(
            () => client.SendCommandAsync(device.Address, "INFO?", 500, CancellationToken.None));
    }

    [Theory]
    [InlineData(" ", "INFO?", "portName")]
    [InlineData("/dev/null", "", "command")]
    public async Task BlankPortOrCommandIsRefused(string port, string command, string parameter)
    {
        // The whitespace-only port and the empty command are each reported through the ParamName
        // of their own parameter.
        var exception = await Assert.ThrowsAsync<ArgumentException>(
            () => client.SendCommandAsync(port, command, 1000, CancellationToken.None));

        Assert.Equal(parameter, exception.ParamName);
    }
}
