namespace Evtebex.HB160.Serial
{
    /// <summary>
    /// 串口操作错误码
    ///
    /// 用于统一表示串口设备在打开、读取、写入、
    /// 自动重连、通道运行等过程中发生的异常类型。
    /// </summary>
    public enum SerialPortErrorCode
    {
        /// <summary>
        /// 串口打开失败
        /// </summary>
        OpenFailed,

        /// <summary>
        /// 串口关闭失败
        /// </summary>
        CloseFailed,

        /// <summary>
        /// 串口读取失败
        /// </summary>
        ReadFailed,

        /// <summary>
        /// 串口写入失败
        /// </summary>
        WriteFailed,

        /// <summary>
        /// 自动重连失败
        /// </summary>
        ReconnectFailed,

        /// <summary>
        /// 串口接收循环失败
        /// </summary>
        ReceiveLoopFailed,

        /// <summary>
        /// 接收到无效数据
        /// </summary>
        InvalidData,

        /// <summary>
        /// 发送队列已满
        /// </summary>
        SendQueueFull
    }

    /// <summary>
    /// 串口设备运行状态
    ///
    /// 用于描述 SerialDevice 当前生命周期状态。
    /// </summary>
    public enum SerialDeviceState
    {
        /// <summary>
        /// 设备未连接
        /// </summary>
        Disconnected,

        /// <summary>
        /// 正在连接
        /// </summary>
        Connecting,

        /// <summary>
        /// 已连接
        /// </summary>
        Connected,

        /// <summary>
        /// 正在自动重连
        /// </summary>
        Reconnecting,

        /// <summary>
        /// 正在关闭
        /// </summary>
        Closing,

        /// <summary>
        /// 已释放
        /// </summary>
        Disposed
    }
}
