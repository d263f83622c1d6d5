/*
 * The command rules the SDK rests on, over LoopbackTransport: CommandDispatcher's deadlines,
 * ignored replies, cancellation before and after the write and the power-on byte, and the
 * auto-identify monitor's loop.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Evtebex.HB160.Fingerprint;
using Xunit;

/// <summary>
/// Exercises CommandDispatcher against LoopbackTransport, which answers each written frame through
/// its Reply function, so each test chooses what the far end sends back. Open pairs a fresh
/// transport with a dispatcher and opens the transport. Handshake sends one command to address
/// 0xFFFFFFFF with the 300 ms deadline and blocks on its result. The tests cover a missing
/// acknowledge, a command timing out while queued, cancel-all, cancellation before and after the
/// write, and a power-on byte. The desync cases wait on DesyncTask and then reopen the transport.
/// The last tests drive the auto-identify monitor of a FingerprintDevice.
/// </summary>
public class DispatcherTests
{
    private static readonly TimeSpan Short = TimeSpan.FromMilliseconds(300);

    private static (LoopbackTransport, CommandDispatcher) Open()
    {
        var transport = new LoopbackTransport();
        var dispatcher = new CommandDispatcher(transport);
        // The loopback ignores the options, so null is enough to open it.
        transport.OpenAsync(null, CancellationToken.None).Wait();
        return (transport, dispatcher);
    }

    private static FingerprintResult<FingerprintPacket> Handshake(CommandDispatcher dispatcher, CancellationToken cancellationToken = default)
    {
        return dispatcher.SendCommandAsync(0xFFFFFFFF, FingerprintCommand.Handshake, Array.Empty<byte>(), Short, cancellationToken).Result;
    }

    public static IEnumerable<object[]> IgnoredReplies()
    {
        // Nothing at all, an acknowledge from address 1, and a data packet from the right address.
        yield return new object[] { Array.Empty<byte>() };
        // The address bytes are 0,0,0,1, which do not match the 0xFFFFFFFF the handshake is sent
        // to.
        yield return new object[] { new byte[] { 0xEF, 0x01, 0, 0, 0, 1, 0x07, 0, 3, 0, 0, 0x0A } };
        yield return new object[] { new byte[] { 0xEF, 0x01, 0xFF, 0xFF, 0xFF, 0xFF, 0x02, 0, 3, 0, 0, 0x05 } };
    }

    [Theory]
    [MemberData(nameof(IgnoredReplies))]
    public void AWrittenCommandWithoutItsAcknowledgeDesynchronizesAtItsDeadline(byte[] reply)
    {
        var (transport, dispatcher) = Open();
        // Every written frame gets this reply, so the matching acknowledge never arrives and the
        // command runs out its 300 ms deadline.
        transport.Reply = _ => reply;

        Assert.Equal(FingerprintError.ProtocolDesynchronized, Handshake(dispatcher).Error);
        // Desync handling finishes on DesyncTask, so the pending count and the closed transport
        // are checked only after it completes.
        dispatcher.DesyncTask.Wait();
        Assert.Equal(0, dispatcher.PendingCount);
        Assert.False(transport.IsOpen);
    }

    [Fact]
    public void ACommandStillWaitingForItsTurnAtItsDeadlineTimesOut()
    {
        var (transport, dispatcher) = Open();
        transport.Reply = _ => Array.Empty<byte>();
        // This first command is written but never acknowledged, and it holds the line for up to 2
        // seconds.
        var first = dispatcher.SendCommandAsync(0xFFFFFFFF, FingerprintCommand.Handshake, Array.Empty<byte>(), TimeSpan.FromSeconds(2), CancellationToken.None);

        // The second command is queued behind the first with a 300 ms deadline and expires before
        // it is written. It therefore reports Timeout rather than desync, and the write count
        // stays at one.
        Assert.Equal(FingerprintError.Timeout, Handshake(dispatcher).Error);
        Assert.Equal(1, transport.Writes);
        Assert.Equal(FingerprintError.ProtocolDesynchronized, first.Result.Error);
    }

    [Fact]
    public void ACommandWithADeadlineFarAheadRuns()
    {
        var (_, dispatcher) = Open();

        // A one-hour deadline still lets the command complete successfully.
        Assert.True(dispatcher.SendCommandAsync(0xFFFFFFFF, FingerprintCommand.Handshake, Array.Empty<byte>(), TimeSpan.FromHours(1), CancellationToken.None).Result.Success);
    }

    [Fact]
    public void CancellingAllCancelsACommandStillWaitingForItsTurn()
    {
        var (transport, dispatcher) = Open();
        // A task that never completes holds every write before it starts, so neither command below
        // reaches the far end.
        transport.WritesWaitFor = new TaskCompletionSource().Task;
        var first = dispatcher.SendCommandAsync(0xFFFFFFFF, FingerprintCommand.Handshake, Array.Empty<byte>(), TimeSpan.FromSeconds(5), CancellationToken.None);
        var waiting = dispatcher.SendCommandAsync(0xFFFFFFFF, FingerprintCommand.Handshake, Array.Empty<byte>(), TimeSpan.FromSeconds(5), CancellationToken.None);

        // Cancel-all succeeds while both commands are held, and each of them ends Cancelled.
        Assert.True(dispatcher.CancelAllCommandsAsync(0xFFFFFFFF, CancellationToken.None).Result.Success);
        Assert.Equal(FingerprintError.Cancelled, first.Result.Error);
        Assert.Equal(FingerprintError.Cancelled, waiting.Result.Error);
        // Releasing the writes shows the dispatcher still works after cancel-all.
        transport.WritesWaitFor = Task.CompletedTask;
        Assert.True(Handshake(dispatcher).Success);
    }

    [Fact]
    public void CancellingBeforeTheWriteSendsNothing()
    {
        var (transport, dispatcher) = Open();

        // An already-cancelled token stops the command before any write. The handshake that
        // follows succeeds, so no desync is left behind.
        Assert.Equal(FingerprintError.Cancelled, Handshake(dispatcher, new CancellationToken(true)).Error);
        Assert.Equal(0, transport.Writes);
        Assert.True(Handshake(dispatcher).Success);
    }

    [Fact]
    public void CancellingAfterTheWriteDesynchronizesUntilReopened()
    {
        var (transport, dispatcher) = Open();
        using var cancellation = new CancellationTokenSource();
        Func<byte[], byte[]> module = transport.Reply;
        // Reply runs inside the write after it has started, so this cancellation lands after the
        // frame has gone out. The empty reply means no acknowledge comes back.
        transport.Reply = _ =>
        {
            cancellation.Cancel();
            return Array.Empty<byte>();
        };

        // A cancellation that lands after the write ends ProtocolDesynchronized rather than
        // Cancelled, and the transport is then closed.
        Assert.Equal(FingerprintError.ProtocolDesynchronized, Handshake(dispatcher, cancellation.Token).Error);
        dispatcher.DesyncTask.Wait();
        Assert.False(transport.IsOpen);
        // The next handshake succeeds only once the simulated module's reply is restored and the
        // transport is reopened.
        transport.Reply = module;
        transport.OpenAsync(null, CancellationToken.None).Wait();
        Assert.True(Handshake(dispatcher).Success);
    }

    [Fact]
    public void APowerOnByteDesynchronizesUntilReopened()
    {
        var (transport, dispatcher) = Open();
        Func<byte[], byte[]> module = transport.Reply;
        // A lone 0x55 comes back instead of an acknowledge. The framing tests count that byte as a
        // power-on signal.
        transport.Reply = _ => new byte[] { 0x55 };

        Assert.Equal(FingerprintError.ProtocolDesynchronized, Handshake(dispatcher).Error);
        transport.Reply = module;
        // Even with the module's replies back, the dispatcher keeps reporting desync until the
        // transport is reopened.
        Assert.Equal(FingerprintError.ProtocolDesynchronized, Handshake(dispatcher).Error);
        dispatcher.DesyncTask.Wait();
        transport.OpenAsync(null, CancellationToken.None).Wait();
        Assert.True(Handshake(dispatcher).Success);
    }

    private static FingerprintDevice OpenDevice(LoopbackTransport transport)
    {
        var device = new FingerprintDevice(transport);
        Assert.True(device.OpenAsync(null).Result.Success);
        // Monitor callbacks run inline on whichever thread raises them instead of being queued.
        device.AutoIdentifyMonitor.Dispatcher = action => action();
        return device;
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void TheMonitorReportsMissesOnlyWithNotifyFailures(bool notifyFailures)
    {
        var transport = new LoopbackTransport();
        using var device = OpenDevice(transport);
        var results = new List<FingerprintResult<FingerprintIdentifyInfo>>();
        // The lock guards the list against the monitor's loop adding results while the assertions
        // read it.
        device.AutoIdentifyMonitor.OnAutoIdentifyResult.AddListener(result => { lock (results) results.Add(result); });
        var options = new FingerprintAutoIdentifyOptions { NotifyFailures = notifyFailures, RetryDelay = TimeSpan.FromMilliseconds(10) };

        Assert.True(device.AutoIdentifyMonitor.Start(options).Success);
        // The 10 ms retry delay keeps attempts coming fast enough for two writes to appear well
        // within the 10-second limit.
        Assert.True(SpinWait.SpinUntil(() => transport.Writes >= 2, TimeSpan.FromSeconds(10)));
        Assert.True(device.AutoIdentifyMonitor.StopAsync().Result.Success);

        Assert.Equal(FingerprintMonitorState.Stopped, device.AutoIdentifyMonitor.State);
        lock (results)
        {
            // Results arrive only when NotifyFailures is set, and each one is a NotFound miss.
            Assert.Equal(notifyFailures, results.Count > 0);
            Assert.All(results, result => Assert.Equal(FingerprintConfirmationCode.NotFound, result.ConfirmationCode));
        }
    }

    [Theory]
    [InlineData(-1, 0)]
    [InlineData(0, -1)]
    public void TheMonitorRefusesNegativeTimings(int retryMilliseconds, int cooldownMilliseconds)
    {
        using var device = OpenDevice(new LoopbackTransport());
        var options = new FingerprintAutoIdentifyOptions
        {
            RetryDelay = TimeSpan.FromMilliseconds(retryMilliseconds),
            SuccessCooldown = TimeSpan.FromMilliseconds(cooldownMilliseconds),
        };

        // A negative retry delay or cooldown throws at Start, and the monitor stays Stopped.
        Assert.Throws<ArgumentOutOfRangeException>(() => device.AutoIdentifyMonitor.Start(options));
        Assert.Equal(FingerprintMonitorState.Stopped, device.AutoIdentifyMonitor.State);
    }
}
