/*
 * FingerprintApi's mapping of exceptions to results in the callback forms, and the logger's level
 * filter, sinks and a throwing sink.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Evtebex.HB160.Fingerprint;
using Xunit;

/// <summary>
/// Checks two FingerprintApi rules. The callback forms of RunAsync turn a thrown or faulted command
/// into a failed result that carries a mapped FingerprintError. FingerprintLogger holds lines until
/// Flush, filters them by level and by Enabled, and writes to Console.Out when it has no sinks. The
/// collection attribute stops these tests from running in parallel with others in the same
/// collection, because FingerprintApi is used through static members that queue callbacks.
/// </summary>
[Collection("FingerprintApi")]
public class ApiRuleTests
{
    /// <summary>
    /// Each row pairs an exception with the error that both callback forms must report for it.
    /// </summary>
    public static IEnumerable<object[]> Exceptions()
    {
        yield return new object[] { new InvalidOperationException(), FingerprintError.NotInitialized };
        yield return new object[] { new ObjectDisposedException("device"), FingerprintError.InvalidLifecycleState };
        yield return new object[] { new OperationCanceledException(), FingerprintError.Cancelled };
        yield return new object[] { new IOException(), FingerprintError.TransportUnavailable };
    }

    [Theory]
    [MemberData(nameof(Exceptions))]
    public void CallbackFormsTurnExceptionsIntoFailedResults(Exception exception, FingerprintError expected)
    {
        FingerprintResult plain = null;
        FingerprintResult<ushort> typed = null;

        // The untyped form gets a delegate that throws before it returns any task, and the typed
        // form gets a task that is already faulted, so both failure paths are covered.
        FingerprintApi.RunAsync(() => throw exception, result => plain = result);
        FingerprintApi.RunAsync<ushort>(() => Task.FromException<FingerprintResult<ushort>>(exception), result => typed = result);
        // The results are read only after the queued callbacks are drained, because that is where
        // they are delivered to the two lambdas.
        FingerprintApi.DrainPendingActions();

        Assert.Equal(expected, plain.Error);
        Assert.Equal(expected, typed.Error);
        // The typed result must keep the very exception instance that was thrown.
        Assert.Same(exception, typed.Exception);
    }

    private sealed class ThrowingSink : IFingerprintLogSink
    {
        public void Write(FingerprintLogLevel level, string category, string message, Exception exception) => throw new InvalidOperationException();
    }

    [Fact]
    public void TheLoggerKeepsLevelsUpToItsMinimumAndSurvivesAThrowingSink()
    {
        var logger = new FingerprintLogger { Enabled = true, MinimumLevel = FingerprintLogLevel.Warning };
        var sink = new RecordingSink();
        // The throwing sink is added first, so the recording sink shows that a failing sink does
        // not stop delivery to the sinks after it.
        logger.AddSink(new ThrowingSink());
        logger.AddSink(sink);

        // Error is more severe than the Warning minimum and is kept. Info and None fall below it
        // and are dropped, as the final assertion shows.
        logger.Write(FingerprintLogLevel.Error, "A", "错误");
        logger.Write(FingerprintLogLevel.Info, "A", "信息");
        logger.Write(FingerprintLogLevel.None, "A", "无");
        logger.Write(FingerprintLogLevel.Warning, "A", "警告");
        // RawPacket adds no line at this level, and no sink sees anything before Flush.
        logger.RawPacket("TX", FingerprintCommand.Handshake, 12);
        Assert.Empty(sink.Lines);
        logger.Flush();
        // Once the logger is disabled, a later Error is dropped even though another Flush follows.
        logger.Enabled = false;
        logger.Write(FingerprintLogLevel.Error, "A", "关闭后");
        logger.Flush();

        Assert.Equal(new[] { "A: 错误", "A: 警告" }, sink.Lines);
    }

    [Fact]
    public void WithoutSinksFlushWritesToTheUnityConsole()
    {
        var logger = new FingerprintLogger { Enabled = true };
        var console = new StringWriter();
        TextWriter original = Console.Out;
        // Console.Out is swapped for a StringWriter and restored in finally, so later tests print
        // normally even if the flush throws.
        Console.SetOut(console);
        try
        {
            logger.Write(FingerprintLogLevel.Info, "Lifecycle", "已打开");
            logger.Flush();
        }
        finally
        {
            Console.SetOut(original);
        }

        Assert.Contains("[HB160][Lifecycle] 已打开", console.ToString());
    }
}
