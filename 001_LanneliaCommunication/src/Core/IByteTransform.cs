namespace LanneliaCommunication.Core
{
    /// <summary>
    /// 字节与数值之间的转换<br />
    /// Conversion between bytes and numbers
    /// </summary>
    public interface IByteTransform
    {
        /// <summary>从索引处转换 length 个 short / length shorts from the index</summary>
        short[] TransInt16( byte[] buffer, int index, int length );

        /// <summary>从索引处转换 length 个 int / length ints from the index</summary>
        int[] TransInt32( byte[] buffer, int index, int length );

        /// <summary>从索引处转换 length 个 float / length floats from the index</summary>
        float[] TransSingle( byte[] buffer, int index, int length );

        /// <summary>从索引处转换 length 个 double / length doubles from the index</summary>
        double[] TransDouble( byte[] buffer, int index, int length );

        /// <summary>short 数组转为字节 / shorts to bytes</summary>
        byte[] TransByte( short[] values );

        /// <summary>int 数组转为字节 / ints to bytes</summary>
        byte[] TransByte( int[] values );

        /// <summary>float 数组转为字节 / floats to bytes</summary>
        byte[] TransByte( float[] values );

        /// <summary>double 数组转为字节 / doubles to bytes</summary>
        byte[] TransByte( double[] values );
    }
}
