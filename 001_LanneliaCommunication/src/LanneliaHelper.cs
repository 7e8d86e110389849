using System;
using System.Globalization;
using System.Threading;

namespace LanneliaCommunication
{
    /// <summary>
    /// 通用的辅助方法<br />
    /// Common helper methods
    /// </summary>
    public static class LanneliaHelper
    {
        /// <summary>
        /// 线程休眠指定的毫秒数<br />
        /// Sleep the current thread for the given milliseconds
        /// </summary>
        public static void ThreadSleep( int millisecondsTimeout )
        {
            if (millisecondsTimeout > 0) Thread.Sleep( millisecondsTimeout );
        }

        /// <summary>
        /// 共享的随机数来源<br />
        /// Shared random source
        /// </summary>
        public static LanneliaRandom LanneliaRandom { get; } = new LanneliaRandom( );

        /// <summary>
        /// 从地址中提取参数，例如 "s=2;100" 提取 s 得到 2，地址变为 "100"；没有该参数或者值无效时返回默认值，地址不变<br />
        /// Extract a parameter from an address: "s=2;100" gives 2 for s and leaves "100". When the parameter is
        /// missing, or its value is not a number, the default is returned and the address is left as it is.
        /// </summary>
        public static int ExtractParameter( ref string address, string paraName, int defaultValue )
        {
            string[] parts = address.Split( ';' );
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i].Trim( );
                if (!part.StartsWith( paraName + "=", StringComparison.OrdinalIgnoreCase )) continue;

                string value = part.Substring( paraName.Length + 1 ).Trim( );
                int result;
                bool ok = value.StartsWith( "0x", StringComparison.OrdinalIgnoreCase ) ?
                    int.TryParse( value.Substring( 2 ), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out result ) :
                    int.TryParse( value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result );
                if (!ok) return defaultValue;

                System.Collections.Generic.List<string> rest = new System.Collections.Generic.List<string>( parts );
                rest.RemoveAt( i );
                address = string.Join( ";", rest );
                return result;
            }
            return defaultValue;
        }

        /// <summary>
        /// 计算位的起始索引，"8" 为 8，含有 A-F 的按十六进制计算，"A" 为 10<br />
        /// The bit index after a dot: decimal, or hexadecimal when it holds A-F ("8" is 8, "A" is 10)
        /// </summary>
        public static int CalculateBitStartIndex( string bit )
        {
            if (bit.IndexOfAny( "ABCDEFabcdef".ToCharArray( ) ) >= 0) return Convert.ToInt32( bit, 16 );
            return Convert.ToInt32( bit );
        }
    }

    /// <summary>
    /// 线程安全的随机数来源<br />
    /// Thread safe random source
    /// </summary>
    public class LanneliaRandom
    {
        private readonly Random random = new Random( );
        private readonly object lockObj = new object( );

        /// <summary>
        /// 返回一个在 [minValue, maxValue) 之间的随机数<br />
        /// A random number in [minValue, maxValue)
        /// </summary>
        public int Next( int minValue, int maxValue )
        {
            lock (lockObj) return random.Next( minValue, maxValue );
        }

        /// <summary>
        /// 返回指定长度的随机字节<br />
        /// Random bytes of the given length
        /// </summary>
        public byte[] GetBytes( int length )
        {
            byte[] buffer = new byte[length];
            lock (lockObj) random.NextBytes( buffer );
            return buffer;
        }
    }
}
