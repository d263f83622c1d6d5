/*
 * Converts between text, hex strings, raw bytes and big-endian unsigned decimal strings for the
 * serial layer. HexToBytes, HexToString and SerialDevice.TrySendHex all go through TryHexToBytes,
 * which collects single nibbles and pairs them at the end, so every hex entry point shares one set
 * of separator and length rules. BytesToHex goes the other way and prints two uppercase digits per
 * byte. The class keeps no state, so its methods can be called from any thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Evtebex.HB160.Serial
{
    /// <summary>
    /// 提供 Serial 层常用的文本和字节转换方法。
    /// 数字转换使用 InvariantCulture，指纹标识仍按调用方规定的十进制无符号整数处理。
    /// </summary>
    public static class SerialDataConverter
    {
        /// <summary>
        /// 将一到八个按大端顺序排列的字节转换为十进制字符串。
        /// 需要定宽格式时，可通过 digits 指定左侧补零后的最小输出位数。
        /// </summary>
        public static string BytesToDecimalString(byte[] data, int digits = 0)
        {
            // Null, empty and longer-than-eight-byte inputs are rejected before accumulating,
            // since a ninth byte would shift the first one out of the 64-bit value.
            if (data == null)
                throw new ArgumentNullException(nameof(data));
            if (data.Length == 0)
                throw new ArgumentException("data 不能为空。", nameof(data));
            if (data.Length > 8)
                throw new ArgumentException("data 最多支持 8 个字节。", nameof(data));

            // 使用 UInt64 顺序累积，保持大端语义。
            // 只在左侧补零，不截断结果。
            ulong result = 0;
            // Each step shifts the running value left one byte and ORs in the next, so the first
            // byte ends up highest; for { 0x01, 0x02 } the result is 0x0102 = 258.
            foreach (var value in data)
                result = (result << 8) | value;

            var text = result.ToString(CultureInfo.InvariantCulture);
            // Padding only lengthens: with digits 5, 258 becomes "00258", while digits 2, zero or
            // a negative value return "258" unchanged.
            return digits > text.Length ? text.PadLeft(digits, '0') : text;
        }

        /// <summary>
        /// 将文本转为字节。encoding 为空时使用 UTF-8。
        /// </summary>
        public static byte[] StringToBytes(string text, Encoding encoding = null)
        {
            if (text == null)
            {
                throw new ArgumentNullException(nameof(text));
            }

            // A null encoding falls back to UTF-8, the same default HexToString and TrySendString
            // use, so text round-trips when both sides leave it null.
            return (encoding ?? Encoding.UTF8).GetBytes(text);
        }

        /// <summary>
        /// 将空格、逗号或短横线分隔的 Hex 文本转为字节。
        /// 允许大小写十六进制数字；字节之间最多只能有一个分隔符。
        /// </summary>
        public static byte[] HexToBytes(string hex)
        {
            // Invalid text turns into FormatException here; callers that must not throw use
            // TryHexToBytes directly.
            if (!TryHexToBytes(hex, out var bytes))
            {
                throw new FormatException("Hex 文本格式无效。");
            }

            return bytes;
        }

        /// <summary>
        /// 将 Hex 文本转为文本。encoding 为空时使用 UTF-8。
        /// </summary>
        public static string HexToString(string hex, Encoding encoding = null)
        {
            return (encoding ?? Encoding.UTF8).GetString(HexToBytes(hex));
        }

        /// <summary>
        /// 尝试将 Hex 文本转为字节。
        /// 允许大小写十六进制数字，字节之间可以没有分隔符或只有一个空格、逗号或短横线；开头、结尾或连续的分隔符视为无效。
        /// 空文本、奇数个十六进制数字、分隔符或其它非 Hex 字符都会返回 false，并把 bytes 设置为空数组。
        /// </summary>
        public static bool TryHexToBytes(string hex, out byte[] bytes)
        {
            // bytes is set before any check, so every false return leaves it as a non-null empty
            // array.
            bytes = Array.Empty<byte>();
            if (hex == null)
            {
                return false;
            }

            // Holds single nibbles, not bytes; they are paired into bytes after the loop.
            var nibbles = new List<byte>();
            var hasByteSeparator = false;
            var nibbleCount = 0;
            for (var index = 0; index < hex.Length; index++)
            {
                var character = hex[index];
                if (IsHexDigit(character))
                {
                    // Two digits already complete a byte, so a third digit with no separator
                    // starts the next byte; "0A1B" is read as 0A then 1B.
                    if (nibbleCount == 2)
                    {
                        nibbleCount = 0;
                    }

                    nibbles.Add((byte)HexToNibble(character));
                    nibbleCount++;
                    if (nibbleCount > 2)
                    {
                        return false;
                    }

                    // A digit after a separator clears the flag, so one separator between bytes is
                    // accepted and a second one in a row is not.
                    hasByteSeparator = false;
                }
                else if (character == ' ' || character == '-' || character == ',')
                {
                    // 一个 Hex 字节必须准确包含两个十六进制数字，因此字节之间的分隔符不能出现在半包位置。
                    if (nibbleCount != 2 || hasByteSeparator)
                    {
                        return false;
                    }

                    hasByteSeparator = true;
                    nibbleCount = 0;
                }
                else
                {
                    return false;
                }
            }

            // 至少需要一个完整字节，且 unpaired 的悬空高位 nibble 也视为无效。
            if (nibbles.Count == 0 || hasByteSeparator || nibbleCount != 2)
            {
                return false;
            }

            // nibbles.Count is always even here because every byte closed with two nibbles; "0a ff"
            // gives nibbles 0, A, F, F and the bytes 0x0A, 0xFF.
            bytes = new byte[nibbles.Count / 2];
            for (var index = 0; index < bytes.Length; index++)
            {
                bytes[index] = (byte)((nibbles[index * 2] << 4) | nibbles[index * 2 + 1]);
            }

            return true;
        }

        /// <summary>
        /// 将字节转为大写 Hex 文本，separator 默认使用空格。
        /// </summary>
        public static string BytesToHex(byte[] data, string separator = " ")
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            // A null separator is treated as empty, giving run-together output such as "0AFF"; the
            // builder is sized for two digits plus one separator per byte.
            var safeSeparator = separator ?? string.Empty;
            var builder = new StringBuilder(data.Length * (2 + safeSeparator.Length));
            for (var index = 0; index < data.Length; index++)
            {
                if (index > 0)
                {
                    builder.Append(safeSeparator);
                }

                // X2 always yields two uppercase digits, so 0x0A prints as "0A", and output with a
                // space, comma, dash or empty separator parses back through TryHexToBytes.
                builder.Append(data[index].ToString("X2"));
            }

            return builder.ToString();
        }

        private static bool IsHexDigit(char value)
        {
            return value >= '0' && value <= '9' ||
                   value >= 'A' && value <= 'F' ||
                   value >= 'a' && value <= 'f';
        }

        /// <summary>
        /// Callers only pass characters accepted by IsHexDigit, so anything past the uppercase
        /// branch is taken as a lowercase letter.
        /// </summary>
        private static int HexToNibble(char value)
        {
            if (value >= '0' && value <= '9')
            {
                return value - '0';
            }

            if (value >= 'A' && value <= 'F')
            {
                return value - 'A' + 10;
            }

            return value - 'a' + 10;
        }
    }
}
