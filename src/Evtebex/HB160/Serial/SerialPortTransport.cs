/*
 * Wraps System.IO.Ports.SerialPort behind ISerialPortAdapter for SerialDevice, which creates one
 * instance per connection attempt and disposes it on disconnect. The constructor only configures
 * the port; it is opened by Open on the worker.
 */
using System;
using System.IO.Ports;

namespace Evtebex.HB160.Serial
{
    /// <summary>基于 .NET 的生产实现，保证所有硬件操作都来自后台 SerialDevice Worker。</summary>
    internal sealed class SerialPortTransport : ISerialPortAdapter, IDisposable
    {
        private readonly SerialPort serialPort;

        internal SerialPortTransport(SerialDeviceOptions options)
        {
            // The read timeout is the smaller of ReadTimeout and ReadPollInterval, so 100 and 20
            // give 20 ms, and an idle Read throws TimeoutException quickly, which WorkerLoop
            // treats as no data.
            serialPort = new SerialPort(
                options.PortName,
                options.BaudRate,
                options.Parity,
                options.DataBits,
                options.StopBits)
            {
                Handshake = options.Handshake,
                ReadTimeout = Math.Min(options.ReadTimeout, options.ReadPollInterval),
                ReadBufferSize = options.ReceiveBufferSize,
                WriteTimeout = options.WriteTimeout,
                RtsEnable = options.RtsEnable,
                DtrEnable = options.DtrEnable
            };
        }

        public bool IsOpen => serialPort.IsOpen;
        public void Open() => serialPort.Open();
        public void Close() => serialPort.Close();
        public int Read(byte[] buffer, int offset, int count) => serialPort.Read(buffer, offset, count);
        public void Write(byte[] buffer, int offset, int count) => serialPort.Write(buffer, offset, count);
        public void Dispose() => serialPort.Dispose();
    }
}
