/*
 * Abstracts a serial port that can be opened, closed, read into a buffer, written from a buffer,
 * and disposed.
 */
using System;

namespace Evtebex.HB160.Serial
{
    internal interface ISerialPortAdapter: IDisposable
    {
        bool IsOpen { get; }

        void Open();

        void Close();

        int Read(byte[] buffer, int offset, int count);

        void Write(byte[] buffer, int offset, int count);
    }
}
