/*
 * Builds command frames for a display device and parses its replies. Each outgoing command is a
 * hex-text body between a leading '~' and a trailing carriage return. Variable bodies end with a
 * four-digit checksum from CheckSum. ClearUser and CheckState return fixed frames whose last four
 * digits are already that checksum. GetAck and GetState reduce a reply string to a two-character
 * status code.
 */
using System;
using System.Text;

namespace TortaBex
{
    public class FJ500SP
    {
        /// <summary>
        /// 撤销用户编辑指令
        /// </summary>
        /// <returns>返回需求</returns>
        public string ClearUser()
        {
            // FE7D is the CheckSum of "03000000": the char codes sum to 0x183, and 0x10000 - 0x183
            // = 0xFE7D.
            string sendcode = "03000000FE7D";
            return stx + sendcode + etx;
        }

        /// <summary>
        /// 发送数据
        /// </summary>
        /// <param name="stm">发送数据</param>
        /// <param name="m">0当前显示；1当前显示+用户指定显示</param>
        /// <returns>返回需求</returns>
        public string SendData(string[] stm,int m)
        {
            string sendcode = "";
            int num = stm.Length;
            if (m == 1)
            {
                // Any m other than 1 selects the 0201 header. The '?' holds the place of the body
                // length until every line is encoded.
                sendcode = "0101?";
            }
            else
            {
                sendcode = "0201?";
            }

            for (int i = 0; i < num; i++)
            {
                // From index 10 on, the index takes two digits.
                char[] lineChars = ("X" + i.ToString("D1") + stm[i]).ToCharArray();

                StringBuilder sb = new StringBuilder();
                for (int j = 0; j < lineChars.Length; j++)
                {
                    // CJK unified ideographs become their GB2312 bytes in hex. Every other char
                    // becomes its UTF-16 code as four hex digits, so "X0A" gives 005800300041.
                    if (lineChars[j] >= 0x4E00 && lineChars[j] <= 0x9FFF)
                    {
                        Encoding code = Encoding.GetEncoding("GB2312");
                        byte[] gb2312Bytes = code.GetBytes(new char[] { lineChars[j] });
                        string hex = BitConverter.ToString(gb2312Bytes);
                        hex = hex.Replace("-", "");
                        sb.Append(hex);
                    }
                    else
                    {
                        sb.AppendFormat("{0:X4}", (int)lineChars[j]);
                    }
                }
                sendcode += sb.ToString();
                sendcode += "001F";
            }
            // Counts the hex characters after the five-character header. One line "A" gives 12 + 4
            // = 16, written as 0010.
            int dataLength = sendcode.Length - 5;
            sendcode = sendcode.Replace("?", dataLength.ToString("X4"));
            sendcode += CheckSum(sendcode);
            return stx + sendcode + etx;
        }
        /// <summary>
        /// 用户定义指定字符
        /// </summary>
        /// <param name="msg">字符</param>
        /// <returns>返回需求</returns>
        public string SelMsg(string msg)
        {
            string sendcode = "1200";
            int msgLength = msg.Length;
            // The char count of msg in hex.
            sendcode += msgLength.ToString("X2");
            sendcode += msg;
            string cksum = CheckSum(sendcode);
            sendcode += cksum;

            return stx + sendcode + etx;
        }
        /// <summary>
        /// 解析内存照片电子显示返回
        /// </summary>
        /// <param name="code">返回代码</param>
        /// <returns>返回值</returns>
        public string GetAck(string code)
        {
            string ack = "";
            // A reply starting "~FF" maps to 0F, one with "00" at positions 3 and 4 maps to 00,
            // and anything else maps to 0E.
            if (code.Length > 3 && code[0] == '~' && code[1] == 'F' && code[2] == 'F')
            {
                ack = "0F";
            }
            else
            {
                if (code.Length > 4 && code[0] == '~' && code[3] == '0' && code[4] == '0')
                {
                    ack = "00";
                }
                else
                {
                    ack = "0E";
                }
            }
            return ack;
        }

        /// <summary>
        /// 查询IC卡是否就绪
        /// </summary>
        /// <returns>命令</returns>
        public string CheckState()
        {
            string sendcode = "04000000FE7C";
            return stx + sendcode + etx;
        }

        /// <summary>
        /// 解析IC卡是否就绪
        /// </summary>
        /// <param name="sta">返回代码</param>
        /// <returns>返回状态</returns>
        public string GetState(string sta)
        {
            // Convert.ToByte throws FormatException if either status char is not a hex digit.
            string state = "";
            // The status digits at 7 and 8 are summed as hex digit values: any non-zero digit means
            // ready; "00" there, a short reply or one not starting with '~' gives "0E".
            if (sta.Length > 9 && sta[0] == '~' && System.Convert.ToByte(sta[7].ToString(), 16) + System.Convert.ToByte(sta[8].ToString(), 16) > 0)
            {
                state = "00";
            }
            else
                state = "0E";
            return state;
        }
        private static string stx = System.Convert.ToChar(0x7E).ToString();
        private static string etx = System.Convert.ToChar(0x0D).ToString();

        #region private方法
        /// <summary>
        /// 校验
        /// </summary>
        /// <param name="code">检验对象</param>
        /// <returns>返回校验</returns>
        private string CheckSum(string code)
        {
            string chksum = "";
            // Empty or whitespace-only input gets no checksum.
            if (code.Trim() != "")
            {
                int csum = 0;
                for (int i = 0; i < code.Length; i++)
                {
                    csum += code[i];
                }
                csum %= 65536;
                // Negates the 16-bit sum, so body sum plus checksum is 0 modulo 65536. For
                // example, "12" sums to 0x63 and yields FF9D.
                csum = (csum ^ 65535) + 1;

                chksum = csum.ToString("X4");
            }
            return chksum;
        }
        #endregion
    }
}
