/*
 * Test helpers. ModuleLink starts socat's pseudo-terminal pair and serves the module stand-in on
 * one end in-process (or leaves that end to the test). UnityHost plays Unity's part for FingerprintApi as the example does: it
 * creates the manager, calls Start, runs frames (Update) on the test's thread while it waits, and
 * destroys the manager at the end. LoopbackTransport answers each written frame from a
 * SimulatedModule in-process, or through Reply, without a port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Evtebex.HB160.Fingerprint;
using Evtebex.HB160.Serial;
using Hb160Module;

internal sealed class ModuleLink : IDisposable
{
    private readonly string m_directory = Directory.CreateTempSubdirectory("hb160-").FullName;
    private readonly Process m_socat;
    private readonly CancellationTokenSource m_stop = new CancellationTokenSource();
    private readonly Thread m_server;

    public ModuleLink(bool serve = true)
    {
        m_socat = Process.Start("socat", $"pty,raw,echo=0,link={m_directory}/module pty,raw,echo=0,link={m_directory}/sdk");
        var waited = Stopwatch.StartNew();
        while (!File.Exists(ModulePort) || !File.Exists(SdkPort))
        {
            if (waited.Elapsed > TimeSpan.FromSeconds(10)) throw new TimeoutException("socat 未创建伪终端。");
            Thread.Sleep(10);
        }

        m_server = new Thread(() => Program.Serve(ModulePort, Module, m_stop.Token)) { IsBackground = true };
        if (serve) m_server.Start();
    }

    public SimulatedModule Module { get; } = new SimulatedModule();
    public string ModulePort => m_directory + "/module";
    public string SdkPort => m_directory + "/sdk";

    public void Dispose()
    {
        m_stop.Cancel();
        if (m_server.IsAlive) m_server.Join();
        m_socat.Kill();
        m_socat.WaitForExit();
        m_socat.Dispose();
        Directory.Delete(m_directory, true);
    }
}

internal sealed class UnityHost : IDisposable
{
    public UnityHost(string portName)
    {
        Initialized = FingerprintApi.Initialize();
        Manager = FingerprintModuleManager.Instance;
        Manager.SerialOptions.PortName = portName;
        Manager.gameObject.SendMessage("Start");
    }

    public FingerprintResult Initialized { get; }
    public FingerprintModuleManager Manager { get; }

    public void Frame()
    {
        Manager.gameObject.SendMessage("Update");
        Thread.Sleep(5);
    }

    public T Run<T>(Task<T> task)
    {
        Until(() => task.IsCompleted);
        return task.Result;
    }

    public void Until(Func<bool> condition)
    {
        var waited = Stopwatch.StartNew();
        while (!condition())
        {
            if (waited.Elapsed > TimeSpan.FromSeconds(20)) throw new TimeoutException("等待超时。");
            Frame();
        }
    }

    public void Dispose() => UnityEngine.Object.Destroy(Manager.gameObject);
}

/// <summary>Runs a UnityHost over a ModuleLink and opens the module.</summary>
internal sealed class OpenModule : IDisposable
{
    public OpenModule()
    {
        Host = new UnityHost(Link.SdkPort);
        FingerprintResult opened = Host.Run(FingerprintApi.OpenAsync());
        if (!opened.Success) throw new InvalidOperationException(opened.Message);
    }

    public ModuleLink Link { get; } = new ModuleLink();
    public UnityHost Host { get; }

    public void Dispose()
    {
        Host.Dispose();
        Link.Dispose();
    }
}

internal sealed class LoopbackTransport : IFingerprintTransport
{
    private readonly SimulatedModule m_module = new SimulatedModule();

    public LoopbackTransport()
    {
        Reply = data => m_module.Receive(data);
    }

    /// <summary>Bytes the far end sends back for each written frame; empty sends nothing.</summary>
    public Func<byte[], byte[]> Reply { get; set; }
    /// <summary>Each write waits for this before it starts; a pending task holds commands unwritten.</summary>
    public Task WritesWaitFor { get; set; } = Task.CompletedTask;
    public int Writes { get; private set; }
    public bool IsOpen { get; private set; }
    public event Action<byte[]> DataReceived;
    public event Action<Exception> ErrorOccurred { add { } remove { } }
    public event Action Opened;
    public event Action Closed;

    public Task OpenAsync(SerialDeviceOptions options, CancellationToken cancellationToken)
    {
        IsOpen = true;
        Opened?.Invoke();
        return Task.CompletedTask;
    }

    public Task CloseAsync(CancellationToken cancellationToken)
    {
        IsOpen = false;
        Closed?.Invoke();
        return Task.CompletedTask;
    }

    public Task WriteAsync(byte[] data, CancellationToken cancellationToken) => WriteAsync(data, cancellationToken, null);

    public async Task WriteAsync(byte[] data, CancellationToken cancellationToken, Action onWriteStarted)
    {
        await WritesWaitFor.WaitAsync(cancellationToken);
        onWriteStarted?.Invoke();
        Writes++;
        byte[] reply = Reply(data);
        if (reply.Length > 0) _ = Task.Run(() => Send(reply));
    }

    public void Send(byte[] data) => DataReceived?.Invoke(data);

    public void Dispose()
    {
    }
}

internal sealed class RecordingSink : IFingerprintLogSink
{
    public System.Collections.Generic.List<string> Lines { get; } = new System.Collections.Generic.List<string>();

    public void Write(FingerprintLogLevel level, string category, string message, Exception exception) => Lines.Add(category + ": " + message);
}
