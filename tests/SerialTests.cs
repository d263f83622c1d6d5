/*
 * The serial library: SerialDevice on a socat pty end to end, and on a fake adapter for the
 * write-started callback and reconnects, also as SerialFingerprintTransport sees them; option
 * validation; SerialDataConverter's hex rules.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evtebex.HB160.Serial;
using Xunit;

/// <summary>
/// Exercises SerialDevice and SerialFingerprintTransport through their public members. One test
/// drives a real port pair, and the others pass a factory that returns FakeAdapter, so reads can
/// idle, throw on demand, or record writes in order. WaitFor polls with a ten-second limit so
/// asynchronous connects, receives and reconnects can be awaited without fixed sleeps. Counters
/// shared between factory closures and assertions let tests trace how many adapters or devices were
/// made. Option validation and hex parsing are checked as plain input/output cases.
/// </summary>
public class SerialTests
{
    private static void WaitFor(Func<bool> condition)
    {
        // SpinUntil returns false on timeout, so a condition that never becomes true fails the
        // test after ten seconds instead of hanging it.
        Assert.True(SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(10)));
    }

    private static byte[] ReadExactly(SerialPort port, int count)
    {
        var data = new byte[count];
        // Read may return fewer bytes than asked for, so the offset advances by each result until
        // count bytes are in; with ReadTimeout 5000 a missing byte ends in a TimeoutException.
        for (int read = 0; read < count;) read += port.Read(data, read, count - read);
        return data;
    }

    [Fact]
    public void DeviceSendsReceivesAndReportsItsEventsOnAPty()
    {
        using var link = new ModuleLink(serve: false);
        using var far = new SerialPort(link.ModulePort) { ReadTimeout = 5000 };
        far.Open();
        // AutoReconnect is off, so the Stop at the end leaves the device Disconnected rather than
        // retrying.
        using var device = new SerialDevice("pty", new SerialDeviceOptions { PortName = link.SdkPort, AutoReconnect = false, DtrEnable = false, RtsEnable = false });
        var received = new ConcurrentQueue<byte>();
        int connected = 0, disconnected = 0, sent = 0;
        device.OnConnected.AddListener(_ => connected++);
        device.OnDisconnected.AddListener(_ => disconnected++);
        device.OnDataSent.AddListener(_ => sent++);
        device.OnDataReceived.AddListener(args => { foreach (byte value in args.Data) received.Enqueue(value); });

        device.Start();
        WaitFor(() => device.IsConnected);
        Assert.True(device.TrySend(new byte[] { 1, 2, 3 }));
        Assert.True(device.TrySendString("AB"));
        Assert.True(device.TrySendHex("0A FF"));
        // "0A F" ends in a lone digit, so TrySendHex refuses it and writes nothing; that is why
        // the far end sees exactly eight bytes and the sent count is four, not five.
        Assert.False(device.TrySendHex("0A F"));
        Assert.True(device.SendAsync(new byte[] { 7 }).Wait(5000));
        // The expected bytes follow the sends in order: 1, 2, 3, then "AB" as 0x41 0x42, then the
        // hex pair, then 7 from SendAsync.
        Assert.Equal(new byte[] { 1, 2, 3, 0x41, 0x42, 0x0A, 0xFF, 7 }, ReadExactly(far, 8));
        far.Write(new byte[] { 9, 8 }, 0, 2);
        WaitFor(() => received.Count == 2);
        device.Stop();

        Assert.Equal(new byte[] { 9, 8 }, received);
        Assert.Equal(SerialDeviceState.Disconnected, device.State);
        // One OnDataSent per successful send: TrySend, TrySendString, TrySendHex and SendAsync
        // make four.
        Assert.Equal((1, 1, 4), (connected, disconnected, sent));
        // After Stop, sends are refused rather than queued.
        Assert.False(device.TrySend(new byte[] { 1 }));
    }

    /// <summary>
    /// Open and Close only flip IsOpen, and Read returns or throws whatever the supplied function
    /// does. Write records the first byte of each write under a lock, because the EnqueueSend
    /// callback and Write may run on a thread other than the test's.
    /// </summary>
    private sealed class FakeAdapter : ISerialPortAdapter
    {
        private readonly Func<int> m_read;

        public FakeAdapter(Func<int> read)
        {
            m_read = read;
        }

        public List<string> Calls { get; } = new List<string>();
        public bool IsOpen { get; private set; }
        public void Open() => IsOpen = true;
        public void Close() => IsOpen = false;
        public int Read(byte[] buffer, int offset, int count) => m_read();
        public void Write(byte[] buffer, int offset, int count) { lock (Calls) Calls.Add("write " + buffer[offset]); }
        public void Dispose() { }
    }

    /// <summary>
    /// Reports no data after a short sleep, so a reader polling it does not spin.
    /// </summary>
    private static int Idle()
    {
        Thread.Sleep(5);
        return 0;
    }

    [Fact]
    public void TheWriteStartedCallbackRunsBeforeTheWriteAndCanCancelIt()
    {
        var adapter = new FakeAdapter(Idle);
        using var device = new SerialDevice(new SerialDeviceOptions { PortName = "fake" }, () => adapter);
        device.Start();
        WaitFor(() => device.IsConnected);

        // The callback adds "started" before the write is recorded, so the expected Calls order
        // shows that it runs first.
        Task written = device.EnqueueSend(new byte[] { 1 }, CancellationToken.None, () => { lock (adapter.Calls) adapter.Calls.Add("started"); });
        // Throwing OperationCanceledException from the callback is expected to cancel this task
        // and skip its write, so "write 2" never appears.
        Task refused = device.EnqueueSend(new byte[] { 2 }, CancellationToken.None, () => throw new OperationCanceledException());
        // Waits for both sends or five seconds, whichever comes first; if a send never completes,
        // the asserts below fail instead of hanging.
        Task.WhenAny(Task.WhenAll(written, refused), Task.Delay(5000)).Wait();

        Assert.True(written.IsCompletedSuccessfully);
        Assert.True(refused.IsCanceled);
        Assert.Equal(new[] { "started", "write 1" }, adapter.Calls);
    }

    [Fact]
    public void AReadFailureReconnectsWithANewAdapter()
    {
        int opened = 0;
        var options = new SerialDeviceOptions { PortName = "fake", ReconnectInterval = 100 };
        // The first adapter's Read always throws IOException, and later ones idle. Because opened
        // counts factory calls, reaching 2 shows that a fresh adapter was made after the failure.
        using var device = new SerialDevice(options, () => ++opened == 1 ? new FakeAdapter(() => throw new IOException("断开")) : new FakeAdapter(Idle));
        var errors = new ConcurrentQueue<SerialPortErrorCode>();
        var states = new ConcurrentQueue<SerialDeviceState>();
        device.OnError.AddListener(args => errors.Enqueue(args.ErrorCode));
        device.OnStateChanged.AddListener(args => states.Enqueue(args.CurrentState));

        device.Start();
        WaitFor(() => opened == 2 && device.IsConnected);

        // Only one ReadFailed error is expected, since the replacement adapter idles and never
        // fails.
        Assert.Equal(new[] { SerialPortErrorCode.ReadFailed }, errors);
        Assert.Contains(SerialDeviceState.Reconnecting, states);
    }

    [Fact]
    public void TheTransportReportsReconnectsAfterAnOpenWhoseTokenIsCancelledLater()
    {
        int disconnect = 0, opened = 0, closed = 0;
        // Every adapter's Read swaps disconnect back to 0, so setting it to 1 makes exactly one
        // read throw, on whichever device is current.
        using var transport = new SerialFingerprintTransport(options => new SerialDevice(options, () => new FakeAdapter(() => Interlocked.Exchange(ref disconnect, 0) == 1 ? throw new IOException("断开") : Idle())));
        transport.Opened += () => Interlocked.Increment(ref opened);
        transport.Closed += () => Interlocked.Increment(ref closed);
        using var open = new CancellationTokenSource();
        transport.OpenAsync(new SerialDeviceOptions { PortName = "fake", ReconnectInterval = 100 }, open.Token).Wait();
        // The open token is cancelled only after OpenAsync finishes; the counts below expect
        // reconnect events to keep arriving after that.
        open.Cancel();

        // Each forced read failure should yield one Closed and one more Opened: opened goes 1→2
        // with closed 0→1, then 2→3 with closed 1→2.
        disconnect = 1;
        WaitFor(() => opened == 2 && closed == 1);
        disconnect = 1;
        WaitFor(() => opened == 3 && closed == 2);
    }

    [Fact]
    public void DisposingTheTransportWhileItReplacesItsDeviceEndsTheOpen()
    {
        var options = new SerialDeviceOptions { PortName = "fake" };
        var staleDisposing = new ManualResetEventSlim();
        var release = new ManualResetEventSlim();
        int created = 0;
        var transport = new SerialFingerprintTransport(deviceOptions =>
        {
            var device = new SerialDevice(deviceOptions, () => new FakeAdapter(Idle));
            // Only the first device blocks in its Disposed handler, which holds the reopen's
            // disposal of that stale device until release is set.
            if (++created == 1) device.OnStateChanged.AddListener(args =>
            {
                if (args.CurrentState != SerialDeviceState.Disposed) return;
                staleDisposing.Set();
                release.Wait();
            });
            return device;
        });
        transport.OpenAsync(options, CancellationToken.None).Wait();
        transport.CloseAsync(CancellationToken.None).Wait();

        Task reopen = transport.OpenAsync(options, CancellationToken.None);
        Assert.True(staleDisposing.Wait(5000));
        // Dispose runs off the test thread so the test can keep polling while the stale device is
        // still blocked.
        Task disposing = Task.Run(transport.Dispose);
        // WriteAsync faulting with ObjectDisposedException shows that Dispose has marked the
        // transport disposed while the reopen is still stuck.
        WaitFor(() => transport.WriteAsync(new byte[1], CancellationToken.None).Exception?.InnerException is ObjectDisposedException);
        release.Set();

        // After release, Dispose is expected to finish and the reopen to end canceled, rather than
        // installing a new device on a disposed transport.
        Assert.True(disposing.Wait(5000));
        Assert.True(reopen.IsCanceled);
    }

    /// <summary>
    /// Each case sets PortName "p" plus one bad field, so each throw traces to that field;
    /// ReconnectInterval 99 fails while 100 is used successfully above.
    /// </summary>
    public static IEnumerable<object[]> InvalidOptions()
    {
        yield return new object[] { new SerialDeviceOptions { PortName = " " } };
        yield return new object[] { new SerialDeviceOptions { PortName = "p", BaudRate = 0 } };
        yield return new object[] { new SerialDeviceOptions { PortName = "p", DataBits = 9 } };
        yield return new object[] { new SerialDeviceOptions { PortName = "p", ReadPollInterval = 101 } };
        yield return new object[] { new SerialDeviceOptions { PortName = "p", ReceiveBufferSize = 0 } };
        yield return new object[] { new SerialDeviceOptions { PortName = "p", WriteTimeout = 0 } };
        yield return new object[] { new SerialDeviceOptions { PortName = "p", ReconnectInterval = 99 } };
        yield return new object[] { new SerialDeviceOptions { PortName = "p", MaxPendingSendCount = 0 } };
        yield return new object[] { new SerialDeviceOptions { PortName = "p", StopBits = StopBits.None } };
    }

    [Theory]
    [MemberData(nameof(InvalidOptions))]
    public void InvalidOptionsThrowWhenTheDeviceIsCreated(SerialDeviceOptions options)
    {
        // ThrowsAny also accepts subclasses such as ArgumentOutOfRangeException.
        Assert.ThrowsAny<ArgumentException>(() => new SerialDevice(options));
    }

    /// <summary>
    /// The cases cover empty input, an odd digit count, a doubled separator, leading and trailing
    /// separators, a separator inside a byte, and a non-hex digit.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("0")]
    [InlineData("0AF")]
    [InlineData("0A  FF")]
    [InlineData(" 0A")]
    [InlineData("0A-")]
    [InlineData("0 A")]
    [InlineData("0G")]
    public void BadHexIsRefused(string hex)
    {
        // On refusal the out array is expected to be empty, not null, and HexToBytes must reject
        // the same input with FormatException.
        Assert.False(SerialDataConverter.TryHexToBytes(hex, out byte[] bytes));
        Assert.Empty(bytes);
        Assert.Throws<FormatException>(() => SerialDataConverter.HexToBytes(hex));
    }

    [Fact]
    public void HexTakesOneSeparatorOrNoneBetweenBytes()
    {
        // Comma, hyphen and space each serve as a single separator, and digits may be in either
        // case. "2BC3" with no separator splits into 0x2B and 0xC3. BytesToHex writes uppercase
        // pairs joined by single spaces.
        Assert.Equal(new byte[] { 0x0A, 0xFF, 0x10, 0x2B, 0xC3 }, SerialDataConverter.HexToBytes("0a,FF-10 2BC3"));
        Assert.Equal("0A FF", SerialDataConverter.BytesToHex(new byte[] { 0x0A, 0xFF }));
    }
}
