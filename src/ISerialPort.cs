/*
 * Declares a minimal disposable serial port with open, close, and buffer-offset-count reads and
 * writes.
 */
using System;

/// <summary>
/// 底层串口的最小读写抽象。
/// </summary>
internal interface ISerialPort : IDisposable
{
    bool IsOpen { get; }

    void Open();

    void Close();

    int Read(byte[] buffer, int offset, int count);

    void Write(byte[] buffer, int offset, int count);
}
