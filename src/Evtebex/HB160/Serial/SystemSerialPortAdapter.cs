/*
 * Wraps System.IO.Ports.SerialPort behind ISerialPortAdapter and configures it once from
 * SerialDeviceOptions; every member forwards straight to the port.
 */
using System;
using System.IO.Ports;

namespace Evtebex.HB160.Serial
{
    internal sealed class SystemSerialPortAdapter : ISerialPortAdapter, IDisposable
    {
        private readonly SerialPort serialPort;

        internal SystemSerialPortAdapter(SerialDeviceOptions options)
        {
            // Creating the port does not open it, so Open must be called before Read or Write.
            // ReadTimeout takes the smaller of the read timeout and the poll interval, so a
            // blocked Read gives up within one poll interval by throwing SerialPort's
            // TimeoutException.
            serialPort = new SerialPort(options.PortName, options.BaudRate, options.Parity, options.DataBits, options.StopBits)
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
