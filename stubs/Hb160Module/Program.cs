/*
 * Stand-in for the HB160 module's serial side: opens the far end of a socat pseudo-terminal pair
 * with System.IO.Ports and hands every byte it reads to one SimulatedModule, writing back what
 * that module answers. Usage: Hb160Module <port> (for example /tmp/hb160/module).
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace Hb160Module
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("用法：Hb160Module <串口>");
                return 2;
            }

            using var stop = new CancellationTokenSource();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
            AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Cancel();
            Serve(args[0], new SimulatedModule(), stop.Token);
            return 0;
        }

        /// <summary>在 portName 上为 module 应答，直到 cancellationToken 取消。</summary>
        public static void Serve(string portName, SimulatedModule module, CancellationToken cancellationToken)
        {
            using var port = new SerialPort(portName, 57600, Parity.None, 8, StopBits.Two) { ReadTimeout = 50 };
            port.Open();
            Console.WriteLine("模块替身已在 " + portName + " 上运行。");
            var buffer = new byte[4096];
            while (!cancellationToken.IsCancellationRequested)
            {
                int count;
                try
                {
                    count = port.Read(buffer, 0, buffer.Length);
                }
                catch (TimeoutException)
                {
                    continue;
                }

                byte[] reply = module.Receive(buffer.AsSpan(0, count));
                if (reply.Length > 0) port.Write(reply, 0, reply.Length);
            }
        }
    }
}
