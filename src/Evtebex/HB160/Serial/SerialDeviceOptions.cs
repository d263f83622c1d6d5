/*
 * Holds the port settings and worker tuning that SerialDevice reads. SerialDevice never keeps the
 * caller's instance: CopyValidated trims PortName, copies every field into a new object and runs
 * Validate on it, so a bad setting throws in the SerialDevice constructor rather than later on the
 * worker. The fields are public and the class is marked Serializable, so a configuration can be
 * stored and edited as plain data.
 */
using System;
using System.IO.Ports;

namespace Evtebex.HB160.Serial
{
    /// <summary>
    /// SerialDevice 的串口配置。
    /// </summary>
    [Serializable]
    public sealed class SerialDeviceOptions
    {
        /// <summary>本地 USB/串口名，例如 COM3、/dev/cu.usbmodem* 或 /dev/ttyUSB*。</summary>
        public string PortName;

        /// <summary>波特率，默认 9600。可按硬件要求修改。</summary>
        public int BaudRate = 9600;

        /// <summary>校验位，默认 None。</summary>
        public Parity Parity = Parity.None;

        /// <summary>数据位，默认 8。</summary>
        public int DataBits = 8;

        /// <summary>停止位，默认 One。</summary>
        public StopBits StopBits = StopBits.One;

        /// <summary>流控，默认 None。不要在未确认硬件要求时开启 RTS/CTS 或 XON/XOFF。</summary>
        public Handshake Handshake = Handshake.None;

        /// <summary>
        /// 后台线程每次阻塞读取的毫秒数。实际读超时取它与 ReadPollInterval 的较小值，
        /// 使停止和释放能在较短时间内生效。
        /// </summary>
        public int ReadTimeout = 100;

        /// <summary>
        /// 读轮询间隔（毫秒），取值 1 到 100，作为底层读超时的上限。
        /// </summary>
        public int ReadPollInterval = 20;

        /// <summary>底层 SerialPort.ReadBufferSize。事件队列使用每次实际返回字节的副本。</summary>
        public int ReceiveBufferSize = 4096;

        /// <summary>底层写超时（毫秒）。</summary>
        public int WriteTimeout = 1000;

        /// <summary>是否启用 RTS 信号，默认启用。</summary>
        public bool RtsEnable = true;

        /// <summary>默认给部分 USB 转串口桥一个 DTR 激活信号。HB160 脚位由电路板决定，仍需实机验证。</summary>
        public bool DtrEnable = true;

        /// <summary>断开后以固定间隔尝试重新打开，避免 USB 抖动时热路径变成忙重试。</summary>
        public bool AutoReconnect = true;

        /// <summary>最短重打开间隔。默认 1000 毫秒，需要 100 时可显式降低。</summary>
        public int ReconnectInterval = 1000;

        /// <summary>出队窗口能保存的最大待写请求数。</summary>
        public int MaxPendingSendCount = 256;
        /// <summary>
        /// Returns a new object, so later changes to the caller's instance never reach a running
        /// device.
        /// </summary>
        internal SerialDeviceOptions CopyValidated()
        {
            // The name is trimmed, so " COM3 " is stored as "COM3" and a whitespace-only name
            // fails validation.
            var result = new SerialDeviceOptions
            {
                PortName = PortName == null ? null : PortName.Trim(),
                BaudRate = BaudRate,
                Parity = Parity,
                DataBits = DataBits,
                StopBits = StopBits,
                Handshake = Handshake,
                ReadTimeout = ReadTimeout,
                ReadPollInterval = ReadPollInterval,
                ReceiveBufferSize = ReceiveBufferSize,
                WriteTimeout = WriteTimeout,
                RtsEnable = RtsEnable,
                DtrEnable = DtrEnable,
                AutoReconnect = AutoReconnect,
                ReconnectInterval = ReconnectInterval,
                MaxPendingSendCount = MaxPendingSendCount
            };
            // Validation runs on the copy, so the trimmed name is the one that gets checked.
            Validate(result);
            return result;
        }
        internal static void Validate(SerialDeviceOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }
            // IsNullOrWhiteSpace also rejects a name that is empty or made only of whitespace.
            if (string.IsNullOrWhiteSpace(options.PortName))
            {
                throw new ArgumentException("PortName 不能为空。", nameof(options.PortName));
            }
            if (options.BaudRate <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(options.BaudRate), "BaudRate 必须大于 0。");
            }
            if (options.DataBits < 5 || options.DataBits > 8)
            {
                throw new ArgumentOutOfRangeException(nameof(options.DataBits), "DataBits 必须在 5 到 8 之间。");
            }
            // ReadTimeout only has to be positive because ReadPollInterval caps it; ReadTimeout
            // 100 with ReadPollInterval 20 gives the transport a 20 ms read timeout.
            if (options.ReadTimeout <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(options.ReadTimeout), "ReadTimeout 必须大于零。");
            }
            // 上限 100 毫秒，避免停止请求的响应延迟被配置放大。
            if (options.ReadPollInterval <= 0 || options.ReadPollInterval > 100)
                throw new ArgumentOutOfRangeException(nameof(options.ReadPollInterval));
            // Sizes both the serial port's read buffer and the worker's receive array, so one read
            // returns at most this many bytes.
            if (options.ReceiveBufferSize <= 0)
                throw new ArgumentOutOfRangeException(nameof(options.ReceiveBufferSize));
            if (options.WriteTimeout <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(options.WriteTimeout), "WriteTimeout 必须大于零。");
            }
            // The 100 ms floor keeps a failing port from being reopened in a tight loop; the
            // default 1000 gives one attempt per second.
            if (options.ReconnectInterval < 100)
            {
                throw new ArgumentOutOfRangeException(nameof(options.ReconnectInterval), "ReconnectInterval 不能小于 100 毫秒。");
            }
            // Zero would make every TrySend return false and every SendAsync throw.
            if (options.MaxPendingSendCount <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(options.MaxPendingSendCount), "MaxPendingSendCount 必须大于 0。");
            }

            // 校验枚举值是否为有效的串口配置。
            if (!Enum.IsDefined(typeof(Parity), options.Parity))
            {
                throw new ArgumentOutOfRangeException(nameof(options.Parity), "Parity 不是有效的串口配置。");
            }
            // StopBits.None is a defined enum value, so it is excluded explicitly, leaving One,
            // Two and OnePointFive.
            if (!Enum.IsDefined(typeof(StopBits), options.StopBits) || options.StopBits == StopBits.None)
            {
                throw new ArgumentOutOfRangeException(nameof(options.StopBits), "StopBits 不是有效的串口配置。");
            }
            if (!Enum.IsDefined(typeof(Handshake), options.Handshake))
            {
                throw new ArgumentOutOfRangeException(nameof(options.Handshake), "Handshake 不是有效的串口配置。");
            }
        }
    }
}
