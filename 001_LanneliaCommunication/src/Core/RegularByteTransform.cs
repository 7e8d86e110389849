/*
 * Converts between byte buffers and arrays of short, int, float and double through two generic
 * helpers: one reads fixed-size values at a stride, the other writes them back to back. Each value
 * goes through BitConverter, so the byte order is BitConverter's, which follows the machine's
 * endianness.
 */
using System;

namespace LanneliaCommunication.Core
{
    /// <summary>
    /// 常规的字节转换，低字节在前（小端）<br />
    /// The regular byte transform: low byte first (little-endian)
    /// </summary>
    public class RegularByteTransform : IByteTransform
    {
        /// <inheritdoc/>
        public short[] TransInt16( byte[] buffer, int index, int length ) => Trans( buffer, index, length, 2, BitConverter.ToInt16 );

        /// <inheritdoc/>
        public int[] TransInt32( byte[] buffer, int index, int length ) => Trans( buffer, index, length, 4, BitConverter.ToInt32 );

        /// <inheritdoc/>
        public float[] TransSingle( byte[] buffer, int index, int length ) => Trans( buffer, index, length, 4, BitConverter.ToSingle );

        /// <inheritdoc/>
        public double[] TransDouble( byte[] buffer, int index, int length ) => Trans( buffer, index, length, 8, BitConverter.ToDouble );

        /// <inheritdoc/>
        public byte[] TransByte( short[] values ) => Trans( values, 2, BitConverter.GetBytes );

        /// <inheritdoc/>
        public byte[] TransByte( int[] values ) => Trans( values, 4, BitConverter.GetBytes );

        /// <inheritdoc/>
        public byte[] TransByte( float[] values ) => Trans( values, 4, BitConverter.GetBytes );

        /// <inheritdoc/>
        public byte[] TransByte( double[] values ) => Trans( values, 8, BitConverter.GetBytes );

        /// <summary>
        /// length counts values, not bytes. TransInt32(buffer, 2, 3) reads at offsets 2, 6 and 10
        /// and so needs at least 14 bytes; a shorter buffer makes BitConverter throw.
        /// </summary>
        private static T[] Trans<T>( byte[] buffer, int index, int length, int size, Func<byte[], int, T> trans )
        {
            T[] result = new T[length];
            for (int i = 0; i < length; i++) result[i] = trans( buffer, index + i * size );
            return result;
        }

        /// <summary>
        /// Each value's bytes go to offset i * size. For example, two shorts give a 4-byte buffer
        /// with the second one at 2, and an empty array gives an empty buffer.
        /// </summary>
        private static byte[] Trans<T>( T[] values, int size, Func<T, byte[]> trans )
        {
            byte[] buffer = new byte[values.Length * size];
            for (int i = 0; i < values.Length; i++) trans( values[i] ).CopyTo( buffer, i * size );
            return buffer;
        }

        /// <inheritdoc/>
        public override string ToString( ) => "RegularByteTransform";
    }
}
