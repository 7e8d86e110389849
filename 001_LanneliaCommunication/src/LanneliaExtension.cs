using System;
using System.Text;

namespace LanneliaCommunication
{
    /// <summary>
    /// 字节及字符串的扩展方法<br />
    /// Extension methods on bytes and strings
    /// </summary>
    public static class LanneliaExtension
    {
        /// <summary>
        /// 将字节数组转为十六进制的字符串，字节之间使用指定的分隔符，例如 "01 0A FF"<br />
        /// Bytes as hex text with the given separator between them, such as "01 0A FF"
        /// </summary>
        public static string ToHexString( this byte[] value, char segment )
        {
            if (value == null) return string.Empty;
            StringBuilder sb = new StringBuilder( );
            for (int i = 0; i < value.Length; i++)
            {
                if (i > 0) sb.Append( segment );
                sb.Append( value[i].ToString( "X2" ) );
            }
            return sb.ToString( );
        }

        /// <summary>
        /// 将十六进制的字符串转为字节数组，忽略其中的空白字符，例如 "01 0A FF"<br />
        /// Hex text to bytes, skipping white space, such as "01 0A FF"
        /// </summary>
        public static byte[] ToHexBytes( this string value )
        {
            StringBuilder hex = new StringBuilder( );
            foreach (char c in value) if (!char.IsWhiteSpace( c )) hex.Append( c );
            return Convert.FromHexString( hex.ToString( ) );
        }

        /// <summary>
        /// 从指定的索引开始截取指定长度的字节<br />
        /// The bytes of the given length from the given index
        /// </summary>
        public static byte[] SelectMiddle( this byte[] value, int index, int length )
        {
            byte[] buffer = new byte[Math.Max( 0, Math.Min( length, value.Length - index ) )];
            Array.Copy( value, index, buffer, 0, buffer.Length );
            return buffer;
        }

        /// <summary>
        /// 移除开头指定长度的字节<br />
        /// The bytes after the first given count
        /// </summary>
        public static byte[] RemoveBegin( this byte[] value, int length ) => value.SelectMiddle( length, value.Length - length );

        /// <summary>
        /// 将字节按位展开为bool数组，每个字节低位在前，取前 length 个<br />
        /// Bits of the bytes, low bit of each byte first, the first length of them
        /// </summary>
        public static bool[] ToBoolArray( this byte[] value, int length )
        {
            bool[] buffer = new bool[Math.Min( length, value.Length * 8 )];
            for (int i = 0; i < buffer.Length; i++) buffer[i] = (value[i / 8] & (1 << (i % 8))) != 0;
            return buffer;
        }

        /// <summary>
        /// 将bool数组按位压缩为字节，每个字节低位在前<br />
        /// Bools packed eight to a byte, low bit first
        /// </summary>
        public static byte[] ToByteArray( this bool[] value )
        {
            byte[] buffer = new byte[(value.Length + 7) / 8];
            for (int i = 0; i < value.Length; i++) if (value[i]) buffer[i / 8] |= (byte)(1 << (i % 8));
            return buffer;
        }

        /// <summary>
        /// 是否以指定的字符串开头（不区分大小写），并且紧接着是数字，例如 "D100" 对于 "D"<br />
        /// Whether the text starts with the prefix (any case) followed by a digit, such as "D100" for "D"
        /// </summary>
        public static bool StartsWithAndNumber( this string value, string prefix ) =>
            value.StartsWithNoCase( prefix ) && value.Length > prefix.Length && char.IsDigit( value[prefix.Length] );

        /// <summary>
        /// 是否以指定的字符串开头，不区分大小写<br />
        /// Whether the text starts with the prefix, in any case
        /// </summary>
        public static bool StartsWithNoCase( this string value, string prefix ) => value.StartsWith( prefix, StringComparison.OrdinalIgnoreCase );

        /// <summary>
        /// 按照点号分割字符串，"200.8" 为 ["200", "8"]<br />
        /// Split the text at dots: "200.8" gives ["200", "8"]
        /// </summary>
        public static string[] SplitDot( this string value ) => value.Split( new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries );
    }
}
