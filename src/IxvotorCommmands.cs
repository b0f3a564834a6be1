/*
 * Provides the list of two-byte command headers that are allowed to be resent. Resolve reads them
 * from a CSV file in the settings directory; if that file is missing, it writes the built-in
 * defaults there and returns them. On any failure it falls back to the built-in defaults.
 * CommandResendFilter calls it once per filter instance.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Ixvotor.Core.Common;

namespace Ixvotor.Core.Communicate
{
    internal static class IxvotorCommmands
    {
        /// <summary>
        /// Every header is exactly two bytes; both Resolve and CommandResendFilter.CanSkip rely on
        /// this length.
        /// </summary>
        public const int COMMAND_HEADER_LENGTH = 2;

        //文件路径：程序配置目录下CsvPath文件
        private static readonly string CsvPath = Path.Combine(ApplicationDataPath.Settings,
            "NeedResendCommmands.csv");

        //默认命令头，对应NeedResendCommmands.csv文件默认内容
        private static List<byte[]> defaultCommandHeaders = new List<byte[]>
        {
            #region 默认命令头

            new byte[] { 0x0E, 0x03 }, //Bypass 需要重发
            new byte[] { 0x0E, 0x0B }, //系统参数查询 需要重发
            new byte[] { 0x0E, 0x0D }, //ReadFrame 需要重发(使用到ReadFrameResponseParser)
            new byte[] { 0x0E, 0x0F }, //LoopSet 需要重发
            new byte[] { 0x0E, 0x10 }, //LoopSetEnable 需要重发
            new byte[] { 0x0E, 0x12 }, //Flush 需要重发
            new byte[] { 0x0E, 0x19 }, //NegativeCRC 需要重发
            new byte[] { 0x0E, 0x1B }, //Config write 需要重发
            new byte[] { 0x0E, 0x25 }, //预设UART配置 需要重发
            new byte[] { 0x0E, 0x30 }, //GoNA 需要重发
            new byte[] { 0x0E, 0x31 }, //GotoADL 需要重发
            new byte[] { 0x0E, 0x39 }, //HeartBeat Switch 取消，Windows运行不发送HeartBeat
            new byte[] { 0x0E, 0x51 }, //固件版本查询 需要重发
            new byte[] { 0x0E, 0x53 }, //Norm signal normalize（0x510x52） 需要重发
            new byte[] { 0x0E, 0x60 }, //单个扩展板卡查询 需要重发
            new byte[] { 0x0E, 0x62 }, //CurMon Switch 需要重发
            new byte[] { 0x0E, 0x63 }, //CurMon Check 暂时取消，不发送
            new byte[] { 0x0E, 0x64 }, //DPSCurMon Switch 需要重发
            new byte[] { 0x0E, 0xA0 }, //GenericRead 需要重发(与ReadFrameResponseParser相同格式）
            new byte[] { 0x0E, 0xB0 }, //IICEEPROM 需要重发
            new byte[] { 0x0E, 0xB2 }, //BigEndIICEEPROM 需要重发
            new byte[] { 0x0F, 0x01 }, //SPICrc 需要重发
            new byte[] { 0x0F, 0x02 }, //I2CWrite 需要重发
            new byte[] { 0x0F, 0x03 }, //I2CRead 需要重发
            new byte[] { 0x0F, 0x04 }, //I2CRWr 需要重发

            #endregion
        };
        
        public static List<byte[]> Resolve()
        {
            try
            {
                if (File.Exists(CsvPath))
                {
                    // Each line is expected to hold one header as space-separated hex bytes.
                    var lines = File.ReadAllLines(CsvPath);
                    var headers = new List<byte[]>();
                    foreach (var line in lines)
                    {
                        try
                        {
                            // Lines that fail to parse are swallowed, so one bad line does not
                            // discard the rest of the file.
                            var header = HexHelper.HexStrToBytes(line?.Trim(), " ");
                            // Lines that parse to anything other than exactly two bytes, such as
                            // blank lines, are dropped without notice.
                            if (header.Length == COMMAND_HEADER_LENGTH)
                            {
                                headers.Add(header);
                            }
                        }
                        catch
                        {
                        }
                    }

                    // An existing file with no valid lines returns an empty list, which makes
                    // CanSkip treat every command as skippable.
                    return headers;
                }
                else
                {
                    var builder = new StringBuilder();
                    foreach (var header in defaultCommandHeaders)
                    {
                        // Writes one header per line, so the new file holds exactly the defaults
                        // and is read back on the next call.
                        builder.AppendLine(HexHelper.ByteToHexStr(header, true));
                    }

                    File.WriteAllText(CsvPath, builder.ToString());
                    return defaultCommandHeaders;
                }
            }
            catch
            {
                // Covers read and write errors and returns the same shared default list object,
                // not a copy.
                return defaultCommandHeaders;
            }
        }
    }
}
