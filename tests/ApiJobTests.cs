/*
 * One test for each thing the SDK does, through FingerprintApi and FingerprintModuleManager
 * driven by the Unity stand-in's lifecycle, over a socat pseudo-terminal to the module stand-in.
 * They share the static API, so they run in one collection, one after another.
 */
using System;
using System.Linq;
using System.Threading;
using Evtebex.HB160.Fingerprint;
using UnityEngine;
using Xunit;

[CollectionDefinition("FingerprintApi", DisableParallelization = true)]
public class FingerprintApiCollection
{
}

[Collection("FingerprintApi")]
public class ApiJobTests
{
    [Fact]
    public void InitializeAttachesOneManagerAndShutdownDetachesIt()
    {
        using var host = new UnityHost("/dev/null");
        Assert.True(host.Initialized.Success);
        Assert.True(FingerprintApi.IsInitialized);
        Assert.True(FingerprintApi.WaitUntilInitializedAsync().Result.Success);

        // AddComponent runs Awake at once, so by the next line the duplicate is expected to have
        // disabled itself and set LastError, and Instance still points at the host's manager.
        var duplicate = new GameObject("duplicate").AddComponent<FingerprintModuleManager>();
        Assert.False(duplicate.enabled);
        Assert.NotNull(duplicate.LastError);
        Assert.Same(host.Manager, FingerprintModuleManager.Instance);

        host.Manager.Shutdown();
        Assert.False(FingerprintApi.IsInitialized);
        // After Shutdown the wait is expected to stay pending, so Wait with a 100 ms limit returns
        // false instead of blocking the test.
        Assert.False(FingerprintApi.WaitUntilInitializedAsync().Wait(100));
        UnityEngine.Object.Destroy(duplicate.gameObject);
    }

    [Fact]
    public void OpenAndCloseRaiseTheirEventsInAFrame()
    {
        using var link = new ModuleLink();
        using var host = new UnityHost(link.SdkPort);
        int opened = 0, closed = 0;
        FingerprintApi.OnOpened.AddListener(() => opened++);
        FingerprintApi.OnClosed.AddListener(() => closed++);

        Assert.True(host.Run(FingerprintApi.OpenAsync()).Success);
        Assert.True(FingerprintApi.IsOpen);
        // The events arrive in a frame rather than inside the awaited call, so the counts are
        // polled with Until instead of being asserted right after Run.
        host.Until(() => opened == 1);
        Assert.True(host.Run(FingerprintApi.CloseAsync()).Success);
        Assert.False(FingerprintApi.IsOpen);
        host.Until(() => closed == 1);

        // Opening again after Close and then handshaking checks that a closed port can be reopened
        // and that the module still answers.
        Assert.True(host.Run(FingerprintApi.OpenAsync()).Success);
        Assert.True(host.Run(FingerprintApi.HandshakeAsync()).Success);
    }

    [Theory]
    [InlineData("", false)]
    [InlineData("/tmp/hb160-no-such-port", true)]
    public void AnUnusablePortGivesPortOpenFailed(string portName, bool raisesOnError)
    {
        using var host = new UnityHost(portName);
        Exception error = null;
        FingerprintApi.OnError.AddListener(exception => error = exception);

        FingerprintResult result = host.Run(FingerprintApi.OpenAsync());
        // The extra frame lets an OnError that is delivered in a frame reach the listener before
        // error is checked. The empty name is expected to fail without raising OnError, while a
        // missing path raises it.
        host.Frame();

        Assert.Equal(FingerprintError.PortOpenFailed, result.Error);
        Assert.False(FingerprintApi.IsOpen);
        Assert.Equal(raisesOnError, error != null);
    }

    [Fact]
    public void SystemCommandsAnswerFromTheModuleState()
    {
        using var module = new OpenModule();
        var host = module.Host;

        Assert.True(host.Run(FingerprintApi.HandshakeAsync()).Success);
        Assert.True(host.Run(FingerprintApi.SetPasswordAsync(0x01020304)).Success);
        FingerprintResult wrong = host.Run(FingerprintApi.VerifyPasswordAsync(0));
        Assert.Equal(FingerprintConfirmationCode.PasswordIncorrect, wrong.ConfirmationCode);
        Assert.True(host.Run(FingerprintApi.VerifyPasswordAsync(0x01020304)).Success);
        Assert.True(host.Run(FingerprintApi.ResetSettingsAsync()).Success);
        Assert.True(host.Run(FingerprintApi.VerifyPasswordAsync(0)).Success);

        FingerprintModuleParameters parameters = host.Run(FingerprintApi.ReadSystemParametersAsync()).Data;
        Assert.Equal(100, parameters.DatabaseSize);
        Assert.Equal(0xFFFFFFFFu, parameters.DeviceAddress);
        Assert.Equal(57600, parameters.BaudRate);
        Assert.Equal(32, host.Run(FingerprintApi.GetChipSerialNumberAsync()).Data.Length);
        Assert.Equal(4, host.Run(FingerprintApi.GetRandomCodeAsync()).Data.Length);
        Assert.StartsWith("HB160", System.Text.Encoding.ASCII.GetString(host.Run(FingerprintApi.ReadInformationPageAsync(0)).Data));
        Assert.True(host.Run(FingerprintApi.CheckSensorAsync()).Success);
        Assert.True(host.Run(FingerprintApi.ControlLedAsync(1, 2, 3, 4)).Success);
        Assert.True(host.Run(FingerprintApi.SleepAsync()).Success);
        // The address change comes last because every later reply from the module carries
        // 0x12345678. Only the reply to this command still comes from the old address.
        Assert.True(host.Run(FingerprintApi.SetDeviceAddressAsync(0x12345678)).Success);
        Assert.Equal(0x12345678u, module.Link.Module.Address);
    }

    [Fact]
    public void EnrollmentStoresTemplatesStepByStepAndAutomatically()
    {
        using var module = new OpenModule();
        var host = module.Host;

        Assert.True(host.Run(FingerprintApi.CaptureImageAsync()).Success);
        Assert.True(host.Run(FingerprintApi.GenerateFeatureAsync(1)).Success);
        // Both buffers are built from the same unchanged image, so they hold identical 32-byte
        // hashes. Their score of 320 clears GenerateTemplate's threshold of 50 × 3 = 150, and
        // StoreTemplate(1, 7) then fills page 7.
        Assert.True(host.Run(FingerprintApi.GenerateFeatureAsync(2)).Success);
        Assert.True(host.Run(FingerprintApi.GenerateTemplateAsync()).Success);
        Assert.True(host.Run(FingerprintApi.StoreTemplateAsync(1, 7)).Success);
        Assert.True(host.Run(FingerprintApi.EnrollAsync(9)).Success);

        Assert.Equal(2, host.Run(FingerprintApi.GetValidTemplateCountAsync()).Data);
        // Pages 7 and 9 are filled. Page 7 sets bit 7 of byte 0, and page 9 sets bit 1 of byte 1,
        // so byte 1 is 0x02.
        Assert.Equal(0x02, host.Run(FingerprintApi.ReadIndexTableAsync()).Data.Parameters[1]);
    }

    [Fact]
    public void RecognitionFindsTheEnrolledPage()
    {
        using var module = new OpenModule();
        var host = module.Host;
        Assert.True(host.Run(FingerprintApi.EnrollAsync(5)).Success);

        FingerprintIdentifyInfo identified = host.Run(FingerprintApi.IdentifyAsync()).Data;
        Assert.Equal(5, identified.PageId);
        // The enrolled feature and the current one are the same 32-byte SHA-256 hash. All 32 bytes
        // match at 10 points each, which gives 320, written as 0x01 0x40 when taken as a
        // big-endian word in the assertions below.
        Assert.Equal(320, identified.Score);
        Assert.True(host.Run(FingerprintApi.CaptureImageAsync()).Success);
        Assert.True(host.Run(FingerprintApi.GenerateFeatureAsync(1)).Success);
        Assert.True(host.Run(FingerprintApi.LoadTemplateAsync(2, 5)).Success);
        Assert.Equal(new byte[] { 0x01, 0x40 }, host.Run(FingerprintApi.MatchAsync(1, 2)).Data.Parameters);
        // Search at level 3 over pages 0 to 99 needs a score of 150. Page 5 scores 320, so the
        // reply is page 0x0005 followed by score 0x0140.
        Assert.Equal(new byte[] { 0x00, 0x05, 0x01, 0x40 }, host.Run(FingerprintApi.SearchAsync(3, 0, 100)).Data.Parameters);
        Assert.Equal(new byte[] { 0x00, 0x05, 0x01, 0x40 }, host.Run(FingerprintApi.SearchCurrentFingerprintAsync()).Data.Parameters);
        Assert.Equal(new byte[] { 0x01, 0x00 }, host.Run(FingerprintApi.GetImageInfoAsync()).Data.Parameters.Take(2));

        Assert.True(host.Run(FingerprintApi.DownloadImageAsync(new byte[] { 1, 2, 3 })).Success);
        // The downloaded image changes the current hash, so the template on page 5 is expected to
        // fall below the search threshold.
        Assert.Equal(FingerprintConfirmationCode.NotFound, host.Run(FingerprintApi.IdentifyAsync()).ConfirmationCode);
    }

    [Fact]
    public void AutoIdentifyReportsTheEnrolledPageUntilStopped()
    {
        using var module = new OpenModule();
        var host = module.Host;
        Assert.True(host.Run(FingerprintApi.EnrollAsync(3)).Success);
        FingerprintResult<FingerprintIdentifyInfo> reported = null;
        FingerprintApi.OnAutoIdentifyResult.AddListener(result => reported = result);

        // StartAutoIdentify returns at once with the monitor already Detecting. The result arrives
        // later through OnAutoIdentifyResult, so it is polled with Until.
        Assert.True(FingerprintApi.StartAutoIdentify().Success);
        Assert.Equal(FingerprintMonitorState.Detecting, FingerprintApi.MonitorState);
        host.Until(() => reported != null);
        Assert.Equal(3, reported.Data.PageId);

        Assert.True(host.Run(FingerprintApi.StopAutoIdentifyAsync()).Success);
        Assert.Equal(FingerprintMonitorState.Stopped, FingerprintApi.MonitorState);
    }

    [Fact]
    public void LibraryDeletesAndClearsTemplates()
    {
        using var module = new OpenModule();
        var host = module.Host;
        Assert.True(host.Run(FingerprintApi.EnrollAsync(1)).Success);
        Assert.True(host.Run(FingerprintApi.EnrollAsync(2)).Success);
        // Pages 1 and 2 set bits 1 and 2 of byte 0, giving 0x02 | 0x04 = 0x06. After page 1 is
        // deleted, only 0x04 is left.
        Assert.Equal(0x06, host.Run(FingerprintApi.ReadIndexTableAsync()).Data.Parameters[0]);

        Assert.True(host.Run(FingerprintApi.DeleteTemplateAsync(1)).Success);
        Assert.Equal(1, host.Run(FingerprintApi.GetValidTemplateCountAsync()).Data);
        Assert.Equal(0x04, host.Run(FingerprintApi.ReadIndexTableAsync()).Data.Parameters[0]);
        Assert.True(host.Run(FingerprintApi.ClearDatabaseAsync()).Success);
        Assert.Equal(0, host.Run(FingerprintApi.GetValidTemplateCountAsync()).Data);
    }

    [Fact]
    public void TransferMovesTemplatesAndImages()
    {
        using var module = new OpenModule();
        var host = module.Host;
        Assert.True(host.Run(FingerprintApi.GenerateFeatureAsync(1)).Success);
        byte[] template = host.Run(FingerprintApi.UploadTemplateAsync(1)).Data.Parameters;
        Assert.Equal(32, template.Length);

        Assert.True(host.Run(FingerprintApi.DownloadTemplateAsync(2, template)).Success);
        Assert.True(host.Run(FingerprintApi.StoreTemplateAsync(2, 8)).Success);
        // The downloaded copy equals the feature of the current image, so identifying is expected
        // to find it on page 8.
        Assert.Equal(8, host.Run(FingerprintApi.IdentifyAsync()).Data.PageId);

        var image = Enumerable.Range(0, 200).Select(value => (byte)value).ToArray();
        // DownloadImage stores the bytes as sent and UploadImage returns them, so the 200 bytes
        // round-trip unchanged.
        Assert.True(host.Run(FingerprintApi.DownloadImageAsync(image)).Success);
        Assert.Equal(image, host.Run(FingerprintApi.UploadImageAsync()).Data.Parameters);
    }

    [Fact]
    public void MemoryWritesRegistersAndNotepadPages()
    {
        using var module = new OpenModule();
        var host = module.Host;
        Assert.True(host.Run(FingerprintApi.WriteRegisterAsync(new byte[] { 5, 4 })).Success);
        Assert.Equal(4, host.Run(FingerprintApi.ReadSystemParametersAsync()).Data.ScoreLevel);

        var page = Enumerable.Range(100, 32).Select(value => (byte)value).ToArray();
        Assert.True(host.Run(FingerprintApi.WriteNotepadAsync(new byte[] { 3 }.Concat(page).ToArray())).Success);
        Assert.Equal(page, host.Run(FingerprintApi.ReadNotepadAsync(new byte[] { 3 })).Data.Parameters);
        Assert.True(host.Run(FingerprintApi.GetEnrollImageAsync()).Success);
    }

    [Fact]
    public void SecurityEncryptsWithTheKeyPairUntilItIsLocked()
    {
        using var module = new OpenModule();
        var host = module.Host;
        byte[] key = host.Run(FingerprintApi.GetKeyPairAsync()).Data.Parameters;
        byte[] plain = { 1, 2, 3 };
        byte[] cipher = host.Run(FingerprintApi.GetCiphertextAsync(plain)).Data.Parameters;
        Assert.Equal(plain, cipher.Select((value, index) => (byte)(value ^ key[index])));

        Assert.True(host.Run(FingerprintApi.GenerateFeatureAsync(1)).Success);
        Assert.True(host.Run(FingerprintApi.SecurityStoreTemplateAsync(new byte[] { 1, 0, 4 })).Success);
        // The parameters are level 3, start page 0x0000 and count 0x0064 (100). The reply's page
        // and score words are XORed with the key, so the first two bytes decode to page 4.
        byte[] found = host.Run(FingerprintApi.SecuritySearchAsync(new byte[] { 3, 0, 0, 0, 100 })).Data.Parameters;
        Assert.Equal(new byte[] { 0, 4 }, found.Take(2).Select((value, index) => (byte)(value ^ key[index])));

        Assert.True(host.Run(FingerprintApi.LockKeyPairAsync()).Success);
        Assert.Equal(FingerprintConfirmationCode.KeyLocked, host.Run(FingerprintApi.GetKeyPairAsync()).ConfirmationCode);
    }

    [Fact]
    public void CancellingAWrittenCommandNeedsAReconnect()
    {
        using var module = new OpenModule();
        var host = module.Host;
        Assert.True(host.Run(FingerprintApi.CancelAsync()).Success);
        // The module now answers from another address, which the SDK ignores.
        module.Link.Module.Address = 0x12345678;

        var identify = FingerprintApi.IdentifyAsync();
        // Polling for one pending command makes sure identify is queued. The pause then lets it go
        // out, so the cancel meets a written command whose reply, from the wrong address, never
        // counts.
        host.Until(() => FingerprintApi.PendingCommandCount == 1);
        Thread.Sleep(200);
        Assert.True(host.Run(FingerprintApi.CancelAllAsync()).Success);

        // The cancelled command is expected to fail as desynchronized and the link to close
        // itself. The address is therefore restored before reopening and handshaking.
        Assert.Equal(FingerprintError.ProtocolDesynchronized, host.Run(identify).Error);
        Assert.Equal(0, FingerprintApi.PendingCommandCount);
        host.Until(() => !FingerprintApi.IsOpen);
        module.Link.Module.Address = 0xFFFFFFFF;
        Assert.True(host.Run(FingerprintApi.OpenAsync()).Success);
        Assert.True(host.Run(FingerprintApi.HandshakeAsync()).Success);
    }

    [Fact]
    public void CallbacksRunInAFrameOnTheMainThread()
    {
        using var module = new OpenModule();
        var host = module.Host;
        Assert.True(host.Run(FingerprintApi.EnrollAsync(6)).Success);
        FingerprintResult<ushort> counted = null;
        int thread = 0;

        FingerprintApi.GetValidTemplateCount(result => { counted = result; thread = Environment.CurrentManagedThreadId; });
        // The 200 ms pause without frames shows that the callback is held back until a frame runs.
        // It is then expected to run on the test's own thread.
        Thread.Sleep(200);
        Assert.Null(counted);
        host.Until(() => counted != null);

        // Only page 6 holds a template, so the count is 1.
        Assert.Equal(1, counted.Data);
        Assert.Equal(Environment.CurrentManagedThreadId, thread);
    }

    [Fact]
    public void CallsBeforeInitializeGiveNotInitialized()
    {
        FingerprintResult result = null;
        // With the API not initialized, the callback form still delivers a NotInitialized result
        // once pending actions are drained, while the Task form throws at the call itself.
        FingerprintApi.Handshake(value => result = value);
        FingerprintApi.DrainPendingActions();

        Assert.Equal(FingerprintError.NotInitialized, result.Error);
        Assert.IsType<InvalidOperationException>(Record.Exception(() => { FingerprintApi.HandshakeAsync(); }));
    }

    [Fact]
    public void RawPacketLinesReachTheSinksOnFlush()
    {
        using var module = new OpenModule();
        var host = module.Host;
        var sink = new RecordingSink();
        FingerprintApi.Logger.AddSink(sink);
        FingerprintApi.Logger.MinimumLevel = FingerprintLogLevel.Trace;
        FingerprintApi.Logger.RawPacketEnabled = true;
        try
        {
            Assert.True(host.Run(FingerprintApi.HandshakeAsync()).Success);
            host.Frame();
        }
        finally
        {
            // Logger is static, so the finally removes the sink and resets the level and the
            // raw-packet flag. Otherwise later tests would keep logging at Trace.
            FingerprintApi.Logger.RemoveSink(sink);
            FingerprintApi.Logger.MinimumLevel = FingerprintLogLevel.Info;
            FingerprintApi.Logger.RawPacketEnabled = false;
        }

        // A handshake packet is the 9-byte header plus the command byte and the 2-byte checksum,
        // which makes 12 bytes.
        Assert.Contains("Protocol: TX Handshake，长度=12", sink.Lines);
    }

    [Fact]
    public void AModuleErrorCodeBecomesModuleRejectedWithItsDescription()
    {
        using var module = new OpenModule();

        FingerprintResult result = module.Host.Run(FingerprintApi.VerifyPasswordAsync(99));

        Assert.Equal(FingerprintError.ModuleRejected, result.Error);
        Assert.Equal(0x13, result.RawConfirmationCode);
        Assert.Equal(FingerprintConfirmationCode.PasswordIncorrect.ToChineseDescription(), result.Message);
    }
}
