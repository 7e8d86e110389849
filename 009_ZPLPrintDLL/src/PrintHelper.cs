/*
 * Fills a ZPL label template with values, and for values that contain Chinese characters it swaps
 * the text field for a rendered bitmap graphic. GetPrintString reads the template's placeholder
 * lines into the shared table dt, recording each placeholder's font height, then loads the whole
 * file and hands it to replaceGXStr. Plain values are substituted directly. Chinese values go
 * through ZPLStr, which draws the text with CreateImage and hex-encodes it with ConvertImageToCode
 * into a ~DG download command. replaceGXStr reads font sizes from dt, so GetPrintString must fill
 * the table first.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace ZPLPrintDLL
{
    public class PrintHelper
    {
        /// <summary>
        /// Each row describes one placeholder: Name is like %%3, Value is the raw text between A0N,
        /// and FH, and Size is the derived point size. Each GetPrintString call clears and refills
        /// it.
        /// </summary>
        private DataTable dt = new DataTable();
        public PrintHelper()
        {
            dt.Columns.Add("Name", typeof(string));
            dt.Columns.Add("Value", typeof(string));
            dt.Columns.Add("Size", typeof(string));
        }

        /// <summary>
        /// PrintStr holds the values separated by '~', with the first filling %%1, the second %%2,
        /// and so on.
        /// </summary>
        public string GetPrintString(string path,string PrintStr)
        {
            string[] lines = File.ReadAllLines(path, Encoding.Default);
            dt.Rows.Clear();
            // Scans from the last line upward and stops at the first ^LL line it meets, so only
            // placeholder lines below the last ^LL are recorded.
            for(int i=lines.Length-1;i>=0;i--)
            {
                if (lines[i].IndexOf("%%") > -1)
                {
                   string str = lines[i];
                   // For a line such as ^A0N,30,30^FH^FD%%2^FS, hw becomes "30,30^" and name
                   // becomes "2^", which the split below trims to %%2.
                   string hw=MidStrEx_New(str, "A0N,", "FH");
                   int size = GetFontSize(hw);
                   string name= MidStrEx_New(str, "FD%%", "FS");
                   name = "%%"+name.Split(new char[] { '^'})[0];
                   DataRow dr = dt.NewRow();
                   dr[0] = name; dr[1] = hw; dr[2] =size.ToString();
                   dt.Rows.Add(dr);
                }
                else if (lines[i].IndexOf("^LL") > -1)
                    break;
            }
            // The template is read a second time as one string so that its line breaks are kept in
            // the output.
            string boxStr=getBoxFlie(path);
            return replaceGXStr(PrintStr, boxStr);
        }  
        private string MidStrEx_New(string sourse, string startstr, string endstr)
        {
            // Lazily matches from the first occurrence of startstr up to the next endstr, with
            // both markers placed into the pattern unescaped; no match yields an empty string.
            Regex rg = new Regex("(?<=(" + startstr + "))[.\\s\\S]*?(?=(" + endstr + "))", RegexOptions.Multiline | RegexOptions.Singleline);
            return rg.Match(sourse).Value;
        }
        private int GetFontSize(string hw)
        {
            int out_Size = 9;
            string[] fields = hw.Split(new char[] { ',' });
            try
            {
              // Converts the first comma field to a point size: 30 / 2.8 + 0.4 = 11.11, truncated
              // to 11. Empty or non-numeric input throws, is caught, and the default 9 stands.
              out_Size=(int)(Convert.ToDouble(fields[0]) / 2.8+0.4);
            }
            catch { }
            return out_Size;
        }

        /// <summary>
        /// Packs each row's pixels into bytes, most significant bit first, one bit per pixel, and
        /// writes them as two-digit hex with a line break per row, so each row takes ceil(width/8)
        /// bytes as ZPLStr declares.
        /// </summary>
        private string ConvertImageToCode(Bitmap img)
        {
            StringBuilder sb = new StringBuilder();
            long color = 0;
            long bitCount = 0;
            int byteValue = 0;
            for (int h = 0; h < img.Size.Height; h++)
            {
                for (int w = 0; w < img.Size.Width; w++)
                {
                    byteValue *= 2;
                    color = img.GetPixel(w, h).ToArgb();
                    // ToArgb is negative for opaque pixels, so the hex text can carry extra
                    // leading F digits; only its last six digits, the RGB part, are compared.
                    // Black 000000 sorts below BBBBBB and sets the bit, while white FFFFFF leaves
                    // it clear.
                    string colorHex = color.ToString("X");
                    if (colorHex.Substring(colorHex.Length - 6, 6).CompareTo("BBBBBB") < 0)
                    {
                        byteValue += 1;
                    }
                    bitCount += 1;
                    // At row end a partial byte is padded with zero bits: width 10 emits one full
                    // byte after eight pixels, then the two remaining bits shifted left by 6. When
                    // a row fills a byte exactly, the check below emits it instead.
                    if (w == img.Size.Width - 1)
                    {
                        if (bitCount < 8)
                        {
                            byteValue <<= (8 - (int)bitCount);
                            sb.Append(byteValue.ToString("X").PadLeft(2, '0'));
                            byteValue = 0;
                            bitCount = 0;
                        }
                    }
                    if (bitCount >= 8)
                    {
                        sb.Append(byteValue.ToString("X").PadLeft(2, '0'));
                        byteValue = 0;
                        bitCount = 0;
                    }
                }
                sb.Append(Environment.NewLine);
            }
            return sb.ToString();
        }

        private Bitmap CreateImage(string data, Font f)
        {
            if (string.IsNullOrEmpty(data)) return null;
            TextBox tb = new TextBox();
            tb.Text = data;
            tb.Font = f;
            // The TextBox measures the text in the given font; the height is the single-line
            // height minus a 5-pixel margin, times the line count, plus the margin once.
            Bitmap img = new Bitmap(tb.PreferredSize.Width, (tb.PreferredSize.Height-5) * tb.Lines.Length+5);
            Graphics g = Graphics.FromImage(img);
            // Both gradient colours are black, so the text is drawn solid black on the white
            // background cleared below.
            LinearGradientBrush lg = new LinearGradientBrush(new Rectangle(0, 0, img.Width, img.Height),Color.Black, Color.Black, 1.2f, true);
            g.Clear(Color.White);
            g.DrawString(data, f, lg, 1, 1);
            lg.Dispose();
            g.Dispose();
            tb.Dispose();
            return img;
        }

        private string ZPLStr(string data,string name,float Size = 9f)
        {
            Font font = new Font("黑体",Size, FontStyle.Bold);
            Bitmap img = CreateImage(data, font);
            // A bitmap 50 pixels wide and 20 high gives 7 bytes per row and 140 bytes in total,
            // the sizes the ~DG command declares for R:name.GRF.
            string totalBytes = ((img.Size.Width / 8) + ((img.Size.Width % 8) == 0 ? 0 : 1)) * img.Size.Height + "";
            string bytesPerRow = (img.Size.Width / 8) + ((img.Size.Width % 8) == 0 ? 0 : 1) + "";
            string imageHex = ConvertImageToCode(img);
            string download = string.Format("~DGR:{0}.GRF,{1},{2},{3}", name, totalBytes, bytesPerRow, imageHex);
            img.Dispose();
            font.Dispose();
            return download;
        }

         private bool HasChinese(string str)
         {
            return Regex.IsMatch(str, @"[\u4e00-\u9fa5]");
         }

        private string replaceGXStr(string list,string boxStr)
        {
            string returnStr = boxStr;
            string[] strlist = list.Split(new char[] { '~' });
            if (!HasChinese(list))
            {
                // Counts down from the highest index so %%10 is replaced before %%1, which would
                // otherwise also match the start of %%10.
                for (int i = strlist.Length; i >= 1; i--)
                {
                    returnStr = returnStr.Replace("%%" + i.ToString(), strlist[i - 1]);
                }
            }
            else
            {
              
                for (int i = strlist.Length; i >= 1; i--)
                {
                    string value = strlist[i - 1];
                    if (HasChinese(value))
                    {
                       // Needs a dt row named %%i; if GetPrintString recorded none, the Select
                       // result is empty and indexing it throws.
                       float size= Convert.ToInt16(dt.Select("Name = '%%" + i+"'")[0]["Size"].ToString());
                       string newStr = ZPLStr(value, i.ToString(), size);
                       // The graphic download goes in after every ^LS0, the field's FD%%i or FD##i
                       // becomes an XGR recall of that graphic, and a trailing format deletes the
                       // stored graphic with ^ID.
                       returnStr = returnStr.Replace("^LS0", "^LS0\r\n" + newStr);
                       returnStr = returnStr.Replace("FD%%" + i.ToString(), "XGR:" + i.ToString() + ".GRF");
                       returnStr = returnStr.Replace("FD##" + i.ToString(), "XGR:" + i.ToString() + ".GRF");
                       returnStr = returnStr + "\r\n^XA^ID" + i.ToString() + ".GRF^FS^XZ";

                    }
                    else
                        returnStr = returnStr.Replace("%%" + i.ToString(), strlist[i - 1]);

                }
            }
            return returnStr;
        }

        private string getBoxFlie(string _path)
        {
            // Decodes the whole file with the system default code page, the same encoding used for
            // the line scan; FileMode.Open throws if the file is missing.
            FileStream fileStream = new FileStream(_path, FileMode.Open);
            fileStream.Seek(0, SeekOrigin.Begin);
            BinaryReader binaryReader = new BinaryReader(fileStream, Encoding.Default);
            byte[] data = new byte[fileStream.Length];
            string returnStr = "";
            data = binaryReader.ReadBytes(data.Length);
            returnStr = Encoding.Default.GetString(data);
            fileStream.Close();
            binaryReader.Close();
            return returnStr;
        }

    }
}
