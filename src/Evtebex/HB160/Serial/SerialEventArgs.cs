/*
 * Defines the immutable payloads passed to SerialDevice listeners. Each constructor stamps
 * Timestamp with the UTC time the object is created, which comes before any CallbackDispatcher
 * hop. The byte-carrying types clone the array they receive and turn null into an empty array, so
 * Length is always usable and the event's bytes are detached from the device's buffers.
 */
using System;

namespace Evtebex.HB160.Serial
{
    public sealed class SerialConnectionEventArgs : EventArgs
    {
        public string DeviceId { get; }
        public string PortName { get; }
        public SerialDeviceState State { get; }
        public DateTime Timestamp { get; }

        public SerialConnectionEventArgs(string deviceId, string portName, SerialDeviceState state)
        {
            DeviceId = deviceId;
            PortName = portName;
            State = state;
            // UTC keeps timestamps comparable across local clock and time zone changes.
            Timestamp = DateTime.UtcNow;
        }
    }

    public sealed class SerialStateChangedEventArgs : EventArgs
    {
        public string DeviceId { get; }
        public string PortName { get; }
        public SerialDeviceState PreviousState { get; }
        public SerialDeviceState CurrentState { get; }
        public DateTime Timestamp { get; }

        public SerialStateChangedEventArgs(
            string deviceId,
            string portName,
            SerialDeviceState previousState,
            SerialDeviceState currentState)
        {
            DeviceId = deviceId;
            PortName = portName;
            PreviousState = previousState;
            CurrentState = currentState;
            Timestamp = DateTime.UtcNow;
        }
    }

    public sealed class SerialDataReceivedEventArgs : EventArgs
    {
        public string DeviceId { get; }
        public string PortName { get; }
        public byte[] Data { get; }
        /// <summary>
        /// Data is never null because the constructor substitutes an empty array, so Length never
        /// throws.
        /// </summary>
        public int Length => Data.Length;
        public DateTime Timestamp { get; }

        public SerialDataReceivedEventArgs(string deviceId, string portName, byte[] data)
        {
            DeviceId = deviceId;
            PortName = portName;
            // SerialDevice already passes a fresh copy of each read; cloning again keeps the
            // event's array separate from that copy.
            Data = data == null ? Array.Empty<byte>() : (byte[])data.Clone();
            Timestamp = DateTime.UtcNow;
        }
    }

    public sealed class SerialDataSentEventArgs : EventArgs
    {
        public string DeviceId { get; }
        public string PortName { get; }
        public byte[] Data { get; }
        public int Length => Data.Length;
        public DateTime Timestamp { get; }

        public SerialDataSentEventArgs(string deviceId, string portName, byte[] data)
        {
            DeviceId = deviceId;
            PortName = portName;
            // The sent payload is cloned again, so the event's array is separate from the queued
            // request's.
            Data = data == null ? Array.Empty<byte>() : (byte[])data.Clone();
            Timestamp = DateTime.UtcNow;
        }
    }

    public sealed class SerialErrorEventArgs : EventArgs
    {
        public string DeviceId { get; }
        public string PortName { get; }
        public SerialPortErrorCode ErrorCode { get; }
        public string Message { get; }
        public Exception Exception { get; }
        /// <summary>
        /// SerialDevice passes false only for a failure that ends the worker loop; open, read,
        /// write, close and listener failures are marked recoverable.
        /// </summary>
        public bool IsRecoverable { get; }
        public DateTime Timestamp { get; }

        public SerialErrorEventArgs(
            string deviceId,
            string portName,
            SerialPortErrorCode errorCode,
            string message,
            Exception exception,
            bool isRecoverable)
        {
            DeviceId = deviceId;
            PortName = portName;
            ErrorCode = errorCode;
            Message = message;
            Exception = exception;
            IsRecoverable = isRecoverable;
            Timestamp = DateTime.UtcNow;
        }
    }
}
