/*
 * Holds the data exchanged with a tag reader and converts between text and bytes for it. The
 * holder classes cover raw frames, reader identity, antenna power, region codes, Gen2 parameters,
 * GPIO state, tag operation plans and per-tag info; each result class starts with IsBelievable set
 * to false. DataConvert turns hex text into big-endian byte arrays and back, and fills plan
 * objects from those arrays. Hex text passes through the same steps each time: letters are
 * upper-cased, everything but 0-9 and A-F is dropped, and fixed-width forms are left-padded with
 * zeros before parsing in pairs.
 */
using System;
using System.Collections.Generic;

namespace TalsaZa
{
    public class FrameMessage
    {
        public DateTime Time;
        /// <summary>
        /// 263 is only the starting capacity, so a longer frame still fits because the list grows.
        /// </summary>
        public List<byte> Data = new List<byte>(263);      // 最大帧长度 = 256+6+1
    }

    public class ReaderMessage
    {
        public bool IsBelievable = false;
        
        public string APIversion = null;
        public string ModuleName = null;
        public string ModuleSN = null;
        public string HardwareVersion = null;
        public string FirmwareVersion = null;
    }

    #region Power

    public class ReaderPower
    {
        public bool IsBelievable = false;
        
        /// <summary>
        /// The eight-slot array and the four pairs of named fields below are separate storage, and
        /// nothing in this class keeps them in step.
        /// </summary>
        public float[] Power = new float[8];        // 保存8个天线端口功率值, float

        public float Ant1_ReadPower;
        public float Ant1_WritePower;
        public float Ant2_ReadPower;
        public float Ant2_WritePower;
        public float Ant3_ReadPower;
        public float Ant3_WritePower;
        public float Ant4_ReadPower;
        public float Ant4_WritePower;
    }

    #endregion

    #region Region

    public class Region
    {
        /// <summary>
        /// Region codes are byte constants, with Open as 0x00 and the rest running from 0x01 to
        /// 0x0C; Num below holds one of them.
        /// </summary>
        public const byte China1 = 0x01;
        public const byte China2 = 0x02;
        public const byte Europe = 0x03;
        public const byte Europe2 = 0x04;
        public const byte Europe3 = 0x05;
        public const byte US = 0x06;
        public const byte NA = 0x07;
        public const byte Korea = 0x08;
        public const byte Korea2 = 0x09;
        public const byte Japan = 0x0A;
        public const byte Australia = 0x0B;
        public const byte India = 0x0C;
        public const byte Open = 0x00;

        public bool IsBelievable = false;

        public byte Num;         // 频率区编号
        /// <summary>
        /// Str is set on its own, and nothing here derives it from Num.
        /// </summary>
        public string Str = null;
    }

    #endregion

    #region Gen2 Parameter

    public class Gen2
    {
        public bool IsBelievable = false;

        /// <summary>
        /// These are the default values, and the byte type does not limit any field to the bit
        /// width noted beside it.
        /// </summary>
        public byte Q = 1;            // 3bits
        public byte Va = 5;            // 2bits
        public byte Se = 0;            // 3bits
        public byte T = 0;            // 1bits
        public byte M = 2;            // 2bits
        public byte BL = 0;            // wordWidth 0~255
        public byte Ta = 2;            // 2bits
    }
    #endregion

    #region GPIO

    public class GPIO
    {
        public bool IsBelievable = false;

        /// <summary>
        /// Dir and Value hold the raw bytes, while the string fields below are filled separately.
        /// </summary>
        public byte Dir;
        public byte Value;

        public string Gpio1Dir = null;
        public string Gpio2Dir = null;
        public string Gpio3Dir = null;
        public string Gpio4Dir = null;
        public string Gpio1Level = null;
        public string Gpio2Level = null;
        public string Gpio3Level = null;
        public string Gpio4Level = null;
    }

    #endregion

    #region Plan

    public class SelectPlan
    {
        public byte Bank;
        /// <summary>
        /// Each plan starts with a zeroed four-byte address, and the builders in DataConvert
        /// replace it with their own array.
        /// </summary>
        public byte[] BitAddress = new byte[4];
        public byte BitLength;
        public byte[] Data;
    }

    public class ReadPlan
    {
        public byte Bank;
        public byte[] WordAddress = new byte[4];
        public byte WordLength;
    }

    public class WritePlan
    {
        public byte Bank;
        public byte[] WordAddress = new byte[4];
        public byte WordLength;
        public byte[] Data;
    }

    public class ErasePlan
    {
        public byte Bank;
        public byte[] WordAddress = new byte[4];
        public byte WordLength;
    }

    public class LockPlan
    {
        public byte[] LockParameter = new byte[3];
    }

    /// <summary>
    /// 标签存储区参数
    /// </summary>
    public class TagBank
    {
        /// <summary>
        /// Bank numbers 0 to 3; SelectPlanBuild's shorter overloads use EPC (1) as their fixed
        /// bank.
        /// </summary>
        public const byte Reserved = 0;     // 保留区
        public const byte EPC = 1;          // EPC存储区
        public const byte TID = 2;          // TID存储区
        public const byte User = 3;         // 用户数据区
    }

    #endregion

    #region TagInfo
    /// <summary>
    /// 标签信息
    /// </summary>
    public class TagInfo
    {
        public byte[] PC = new byte[2];
        public string PCstring = null;
        
        public string EPCstring = null;
        public byte[] EPC;
        // 以下是缓存的标签内信息****************************************
        public int Count;           // 标签累计读取次数
        public int RSSI;            // 标签RSSI峰值
        public byte[] Data;         // 标签数据
        public int Antana;          // 最后一次读取到这个标签的天线
        public DateTime Time;       // 最后一次读取到这个标签的时间
        // 以上是缓存的标签内信息****************************************
    }
    #endregion


    public static class DataConvert
    {
        #region Plan 构建

        /// <summary>
        /// Select_Param参数构建, 使用默认参数：Bank=1, BitPointer=0x20（EPC）
        /// </summary>
        /// <param name="EPCstring">EPC码</param>
        public static SelectPlan SelectPlanBuild(string EPCstring)
        {
            SelectPlan plan = new SelectPlan();

            plan.Bank = TagBank.EPC;
            // "00 00 00 20" parses to {0x00,0x00,0x00,0x20}, a bit pointer of 32, and each call
            // builds a new array.
            plan.BitAddress = AddressBuild("00 00 00 20");
            plan.Data = HexStringToByte(EPCstring);
            // The bit count is cast to byte, so it wraps: a 12-byte EPC gives 96, but 32 bytes
            // gives 256, which becomes 0.
            plan.BitLength = (byte)(plan.Data.Length * 8);

            return plan;
        }

        /// <summary>
        /// Select_Param参数构建, 使用默认参数：Bank=1, BitPointer=0x20（EPC）
        /// </summary>
        /// <param name="EPCbyte">EPC码</param>
        public static SelectPlan SelectPlanBuild(byte[] EPCbyte)
        {
            SelectPlan plan = new SelectPlan();

            plan.Bank = TagBank.EPC;
            plan.BitAddress = AddressBuild("00 00 00 20");
            // The caller's array is stored by reference, so later changes to it show up in the
            // plan.
            plan.Data = EPCbyte;
            plan.BitLength = (byte)(plan.Data.Length * 8);

            return plan;
        }

        /// <summary>
        /// Select_Param参数构建
        /// </summary>
        /// <param name="Bank">存储区</param>
        /// <param name="BitAddress">指针位置</param>
        /// <param name="BitLength">总位长度</param>
        /// <param name="Data">数据</param>
        public static SelectPlan SelectPlanBuild(byte Bank, byte[] BitAddress, byte BitLength, byte[] Data)
        {
            SelectPlan plan = new SelectPlan();

            plan.Bank = Bank;
            // The arrays are kept as given, and nothing checks BitLength against Data.Length.
            plan.BitAddress = BitAddress;
            plan.BitLength = BitLength;
            plan.Data = Data;

            return plan;
        }

        /// <summary>
        /// Read
        /// </summary>
        /// <param name="Bank">存储区</param>
        /// <param name="WordAddress">字地址</param>
        /// <param name="WordLength">字长度</param>
        public static ReadPlan ReadPlanBuild(byte Bank, byte[] WordAddress, byte WordLength)
        {
            ReadPlan plan = new ReadPlan();

            plan.Bank = Bank;
            plan.WordAddress = WordAddress;
            plan.WordLength = WordLength;

            return plan;
        }

        /// <summary>
        /// Write
        /// </summary>
        /// <param name="Bank">存储区</param>
        /// <param name="WordAddress">字地址</param>
        /// <param name="WordLength">字长度</param>
        /// <param name="Data">数据</param>
        public static WritePlan WritePlanBuild(byte Bank, byte[] WordAddress, byte WordLength, byte[] Data)
        {
            WritePlan plan = new WritePlan();

            plan.Bank = Bank;
            plan.WordAddress = WordAddress;
            plan.WordLength = WordLength;
            plan.Data = Data;

            return plan;
        }

        /// <summary>
        /// Write word
        /// </summary>
        /// <param name="Bank">存储区</param>
        /// <param name="WordAddress">字地址</param>
        /// <param name="Data">数据</param>
        public static WritePlan WritePlanBuild(byte Bank, byte[] WordAddress, byte[] Data)
        {
            WritePlan plan = new WritePlan();

            plan.Bank = Bank;
            plan.WordAddress = WordAddress;
            // Integer division drops an odd trailing byte from the count, so 5 data bytes give
            // WordLength 2 while Data still holds all 5.
            plan.WordLength = (byte)(Data.Length / 2);
            plan.Data = Data;

            return plan;
        }

        /// <summary>
        /// Erase
        /// </summary>
        /// <param name="Bank">存储区</param>
        /// <param name="WordAddress">字地址</param>
        /// <param name="WordLength">字长度</param>
        public static ErasePlan ErasePlanBuild(byte Bank, byte[] WordAddress, byte WordLength)
        {
            ErasePlan plan = new ErasePlan();

            plan.Bank = Bank;
            plan.WordAddress = WordAddress;
            plan.WordLength = WordLength;

            return plan;
        }

        /// <summary>
        /// Lock
        /// </summary>
        /// <param name="Parameter">24bires数据</param>
        public static LockPlan LockPlanBuild(int Parameter)
        {
            LockPlan plan = new LockPlan();

            // The mask keeps only the low 4 bits of the top byte, so 0x0ABCDE gives
            // {0x0A,0xBC,0xDE} and 0xFFFFFF gives {0x0F,0xFF,0xFF}; bits above bit 19 are lost.
            plan.LockParameter[0] = (byte)((Parameter & 0x000f0000)>>16);
            plan.LockParameter[1] = (byte)((Parameter & 0x0000ff00)>>8);
            plan.LockParameter[2] = (byte)(Parameter & 0x000000ff);

            return plan;
        }

        /// <summary>
        /// Lock
        /// </summary>
        /// <param name="ParameterString">24bires数据</param>
        public static LockPlan LockPlanBuild(string ParameterString)
        {
            LockPlan plan = new LockPlan();

            // A null string throws here; the upper-casing lets the filter below test for 'A'-'F'
            // only.
            ParameterString = ParameterString.ToUpper();
            string str = null;
            // Spaces, dashes and any other non-hex characters are skipped, so "0A BC-DE" becomes
            // "0ABCDE".
            foreach (char chr in ParameterString)
            {
                if (chr >= '0' && chr <= '9') str += chr.ToString();
                if (chr >= 'A' && chr <= 'F') str += chr.ToString();
            }
            // Text with no hex digits at all gives three zero bytes.
            if (str == null) str = "000000";
            while (str.Length < 6) str = "0" + str;
            // Only the last six digits are used, so "1234567" gives pos 1 and parses "234567" into
            // {0x23,0x45,0x67}.
            int pos = str.Length - 6;
            for (int i = 0; i < 3; i++)
            {
                plan.LockParameter[i] = System.Convert.ToByte(str.Substring(pos + i * 2, 2), 16);
            }

            return plan;
        }

        #endregion

        /// <param name="HexString">只接收字符0123456789ABCDEF</param>
        public static byte[] HexStringToByte(string HexString)
        {
            // This uses the same filter as the builders, so "AB cd" parses as "ABCD" into
            // {0xAB,0xCD}; null input throws.
            HexString = HexString.ToUpper();
            string str = null;
            foreach (char chr in HexString)
            {
                if (chr >= '0' && chr <= '9') str += chr.ToString();
                if (chr >= 'A' && chr <= 'F') str += chr.ToString();
            }
            if (str == null) str = "";
            // There is no padding here, so an odd trailing digit is dropped: "ABC" gives len 1 and
            // {0xAB}, and input with no hex digits gives an empty array.
            int len = str.Length / 2;
            byte[] Data = new byte[len];
            for (int i = 0; i < len; i++)
            {
                Data[i] = System.Convert.ToByte(str.Substring(i * 2, 2), 16);
            }
            return Data;
        }

        public static string ByteToHexString(byte[] Data)
        {
            // Each byte becomes two lowercase digits, so {0x0A,0xFF} gives "0aff"; an empty array
            // returns null rather than "", because str starts as null.
            string str = null;
            for (int i = 0; i < Data.Length; i++)
            {
                str += Data[i].ToString("x2");
            }
            return str;
        }

        public static string ByteToHexStringAddSpan(byte[] Data)
        {
            // This gives uppercase pairs with single spaces between them, so {0x0A,0xFF} gives "0A
            // FF"; an empty array returns null.
            string str = null;
            for (int i = 0; i < Data.Length; i++)
            {
                str += Data[i].ToString("X2");
                if (i < Data.Length - 1) str += " ";
            }
            return str;
        }

        public static string ByteToHexStringAddHyphen(byte[] Data)
        {
            string str = null;
            for (int i = 0; i < Data.Length; i++)
            {
                // Convert.ToString with base 16 is lowercase and unpadded, so {0x0A,0xFF} gives
                // "a-ff"; an empty array returns null.
                str += System.Convert.ToString(Data[i], 16);
                if (i < Data.Length - 1) str += "-";
            }
            return str;
        }

        /// <summary>
        /// 整数转换字节数组，高位在前低位在后
        /// </summary>
        /// <param name="Address">地址</param>
        public static byte[] AddressBuild(int Address)
        {
            byte[] Data = new byte[4];

            // The loop fills from the last index while shifting right, so 0x12345678 gives
            // {0x12,0x34,0x56,0x78}; the shift keeps the sign, so -1 gives four 0xFF bytes.
            for (int i = 3; i >= 0; i--)
            {
                Data[i] = (byte)Address;
                Address = Address >> 8;
            }
            return Data;
        }

        /// <summary>
        /// 十六进制字符串转换字数组，高位在前低位在后
        /// </summary>
        /// <param name="HexAddress">十六进制字符串</param>
        public static byte[] AddressBuild(string HexAddress)
        {
            byte[] Data = new byte[4];

            // Null input throws; other text goes through the usual upper-case and hex-only filter.
            HexAddress = HexAddress.ToUpper();
            string str = null;
            foreach (char chr in HexAddress)
            {
                if (chr >= '0' && chr <= '9') str += chr.ToString();
                if (chr >= 'A' && chr <= 'F') str += chr.ToString();
            }
            // Text with no hex digits gives an all-zero address, and short input is left-padded,
            // so "20" becomes "00000020" and {0,0,0,0x20}.
            if (str == null) str = "00000000";
            while (str.Length < 8) str = "0" + str;
            // Only the last eight digits count, so longer input keeps its low-order end.
            int pos = str.Length - 8;
            for (int i = 0; i < 4; i++)
            {
                Data[i] = System.Convert.ToByte(str.Substring(pos + i * 2, 2), 16);
            }

            return Data;
        }

        /// <summary>
        /// 整数转换字节数组，高位在前低位在后
        /// </summary>
        /// <param name="Password">密码</param>
        public static byte[] PasswordBuild(int Password)
        {
            byte[] Data = new byte[4];

            // This is the same big-endian split as AddressBuild(int), so 0x0000FFFF gives
            // {0x00,0x00,0xFF,0xFF}.
            for (int i = 3; i >= 0; i--)
            {
                Data[i] = (byte)Password;
                Password = Password >> 8;
            }

            return Data;
        }

        /// <summary>
        /// 十六进制字符串转换字数组，高位在前低位在后
        /// </summary>
        /// <param name="HexPassword">十六进制字符串</param>
        public static byte[] PasswordBuild(string HexPassword)
        {
            byte[] Data = new byte[4];

            HexPassword = HexPassword.ToUpper();
            string str = null;
            foreach (char chr in HexPassword)
            {
                if (chr >= '0' && chr <= '9') str += chr.ToString();
                if (chr >= 'A' && chr <= 'F') str += chr.ToString();
            }
            // The padding and trimming match AddressBuild(string): no digits gives four zero
            // bytes, and more than eight keeps the last eight.
            if (str == null) str = "00000000";
            while (str.Length < 8) str = "0" + str;
            int pos = str.Length - 8;
            for (int i = 0; i < 4; i++)
            {
                Data[i] = System.Convert.ToByte(str.Substring(pos + i * 2, 2), 16);
            }

            return Data;
        }
    }
}
