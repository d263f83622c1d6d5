/*
 * Plays Unity's part for the SDK and no more: FingerprintApi.Initialize creates the manager, the
 * port name goes into SerialOptions, Start runs, every wait runs frames (Update) on this thread,
 * and the run ends with OnApplicationQuit and Destroy. In between it makes a few calls and prints
 * each result. Usage: Example <port> (examples/run starts socat and the module stand-in for it).
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Evtebex.HB160.Fingerprint;
using UnityEngine;

internal static class Program
{
    private static FingerprintModuleManager s_manager;

    private static int Main(string[] args)
    {
        Console.WriteLine("初始化：" + FingerprintApi.Initialize().Message);
        s_manager = FingerprintModuleManager.Instance;
        s_manager.SerialOptions.PortName = args[0];
        s_manager.gameObject.SendMessage("Start");
        FingerprintApi.OnOpened.AddListener(() => Console.WriteLine("OnOpened：在第 " + s_frame + " 帧送达"));

        var opened = RunFrames(FingerprintApi.OpenAsync());
        bool ok = Print("打开", opened.Success, opened.Message);
        var handshake = RunFrames(FingerprintApi.HandshakeAsync());
        ok &= Print("握手", handshake.Success, handshake.Message);
        var parameters = RunFrames(FingerprintApi.ReadSystemParametersAsync());
        ok &= Print("系统参数", parameters.Success, parameters.Success
            ? "库容量=" + parameters.Data.DatabaseSize + "，安全等级=" + parameters.Data.ScoreLevel
              + "，数据包=" + parameters.Data.PacketSizeBytes + " 字节，波特率=" + parameters.Data.BaudRate
            : parameters.Message);
        var enrolled = RunFrames(FingerprintApi.EnrollAsync(5));
        ok &= Print("录入第 5 页", enrolled.Success, enrolled.Message);
        var identified = RunFrames(FingerprintApi.IdentifyAsync());
        ok &= Print("识别", identified.Success, identified.Success
            ? "页=" + identified.Data.PageId + "，得分=" + identified.Data.Score
            : identified.Message);

        FingerprintResult<ushort> counted = null;
        FingerprintApi.GetValidTemplateCount(result => counted = result);
        while (counted == null) Frame();
        ok &= Print("有效模板数（回调）", counted.Success, counted.Success
            ? counted.Data + "，在第 " + s_frame + " 帧送达"
            : counted.Message);

        var closed = RunFrames(FingerprintApi.CloseAsync());
        ok &= Print("关闭", closed.Success, closed.Message);
        s_manager.gameObject.SendMessage("OnApplicationQuit");
        UnityEngine.Object.Destroy(s_manager.gameObject);
        Console.WriteLine(ok ? "全部成功。" : "有调用失败。");
        return ok ? 0 : 1;
    }

    private static int s_frame;

    // One player-loop frame: Unity calls Update on the main thread, then the frame ends.
    private static void Frame()
    {
        s_frame++;
        s_manager.gameObject.SendMessage("Update");
        Thread.Sleep(10);
    }

    private static T RunFrames<T>(Task<T> task)
    {
        while (!task.IsCompleted) Frame();
        return task.Result;
    }

    private static bool Print(string name, bool success, string message)
    {
        Console.WriteLine(name + "：" + (success ? "成功 " : "失败 ") + message);
        return success;
    }
}
