/*
 * Turns byte arrays into text for the log in three forms: a multi-line hex dump with offsets and
 * an ASCII column, a one-line hex string, and an ASCII string with escapes for non-printable
 * bytes. FormatDataLog picks either the dump or the hex-plus-ASCII pair. The static ShowHexDump
 * flag only holds the chosen mode for callers; none of these methods read it. Each formatter
 * returns an empty string for null or empty input, shows at most the first maxBytes bytes, and
 * appends a note with the full length when it truncates.
 */
using System;
using System.Linq;
using System.Text;

namespace VirtualSerialTcpBridge
{
    public static class DataFormatter
    {
        /// <summary>
        /// The format the bridges log data lines in, set by MainForm from AppConfig.ShowHexDump.
        /// </summary>
        public static bool ShowHexDump { get; set; } = true;

        /// <summary>
        /// 格式化数据为16进制显示格式，每行16字节
        /// </summary>
        public static string ToHexDump(byte[] data, int maxBytes = 256)
        {
            if (data == null || data.Length == 0)
                return "";

            // Example: 20 bytes give two rows, at offsets 00000000 and 00000010. The second row
            // prints 4 hex pairs and fills the other 12 slots with three spaces each, so the ASCII
            // column stays aligned.
            int displayBytes = Math.Min(data.Length, maxBytes);
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < displayBytes; i += 16)
            {
                // 格式化地址
                sb.AppendFormat("{0:X8}: ", i);

                // 格式化16进制数据
                for (int j = 0; j < 16; j++)
                {
                    if (i + j < displayBytes)
                    {
                        sb.AppendFormat("{0:X2} ", data[i + j]);
                    }
                    else
                    {
                        sb.Append("   ");
                    }

                    // 在第8个字节后添加额外空格
                    if (j == 7)
                        sb.Append(" ");
                }

                // 添加ASCII表示
                sb.Append(" |");
                for (int j = 0; j < 16; j++)
                {
                    if (i + j < displayBytes)
                    {
                        byte b = data[i + j];
                        // 可打印字符范围：32-126
                        if (b >= 32 && b <= 126)
                        {
                            sb.Append((char)b);
                        }
                        else
                        {
                            sb.Append('.');
                        }
                    }
                    else
                    {
                        sb.Append(' ');
                    }
                }
                sb.AppendLine("|");
            }

            // The note compares against the full length, so 300 bytes with the default cap of 256
            // print 16 rows followed by this line.
            if (data.Length > maxBytes)
            {
                sb.AppendLine($"... (显示前{maxBytes}字节，总共{data.Length}字节)");
            }

            return sb.ToString();
        }

        /// <summary>
        /// 简短的16进制格式化（用于一行显示）
        /// </summary>
        public static string ToHexString(byte[] data, int maxBytes = 64)
        {
            if (data == null || data.Length == 0)
                return "";

            int displayBytes = Math.Min(data.Length, maxBytes);
            string hex = string.Join(" ", data.Take(displayBytes).Select(b => b.ToString("X2")));
            
            if (data.Length > maxBytes)
            {
                // The note is appended without a leading space, so 40 bytes at a cap of 32 end as
                // "XX... (40字节)" right after the 32nd pair.
                hex += $"... ({data.Length}字节)";
            }

            return hex;
        }

        /// <summary>
        /// 将数据转换为ASCII字符串（转义不可打印字符）
        /// </summary>
        public static string ToAsciiString(byte[] data, int maxBytes = 64)
        {
            if (data == null || data.Length == 0)
                return "";

            int displayBytes = Math.Min(data.Length, maxBytes);
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < displayBytes; i++)
            {
                byte b = data[i];
                if (b >= 32 && b <= 126) // 可打印字符
                {
                    sb.Append((char)b);
                }
                else if (b == 13) // \r
                {
                    sb.Append("\\r");
                }
                else if (b == 10) // \n
                {
                    sb.Append("\\n");
                }
                else if (b == 9) // \t
                {
                    sb.Append("\\t");
                }
                else
                {
                    // Escapes are literal backslash sequences, so one byte can become up to four
                    // characters; 0x00 prints as \x00.
                    sb.Append($"\\x{b:X2}");
                }
            }

            if (data.Length > maxBytes)
            {
                sb.Append($"... ({data.Length}字节)");
            }

            return sb.ToString();
        }

        /// <summary>
        /// 格式化数据用于日志显示
        /// </summary>
        public static string FormatDataLog(string direction, byte[] data, bool showHexDump = true)
        {
            if (data == null || data.Length == 0)
                return $"{direction}: 无数据";

            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"{direction}: {data.Length} 字节");

            if (showHexDump)
            {
                sb.AppendLine("HexDump:");
                sb.Append(ToHexDump(data));
            }
            else
            {
                // The short form shows at most 32 hex pairs but up to 64 ASCII bytes, because
                // ToAsciiString keeps its default cap.
                sb.AppendLine($"Hex: {ToHexString(data, 32)}");
                sb.AppendLine($"ASCII: {ToAsciiString(data)}");
            }

            // TrimEnd drops the final line break left by AppendLine and by the dump's last row.
            return sb.ToString().TrimEnd();
        }
    }
}
