/*
 * Talks to a temperature controller over a serial port using fixed 8-byte command frames. Read and
 * Write build a frame through BuildCommandHelper, using code 82 for reads and 67 for writes, send
 * it with ReadFromCoreServer, and return the reply or a slice of it. Replies are framed by
 * YuDianMessage, which has a 10-byte head and no further content length. The Station property is
 * the default station, which an "s" parameter in the address can override per call. The double
 * overloads convert to and from the 16-bit integer overloads inherited from the base class.
 */
using LanneliaCommunication.Core;
using LanneliaCommunication.Core.Device;
using LanneliaCommunication.Core.IMessage;
using LanneliaCommunication.Reflection;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace LanneliaCommunication.Instrument.Temperature
{
    /// <summary>
    /// 厦门宇电科技AI系列串口式温度控制器的通讯对象，实现了宇电AIBUS协议，支持的地址访问参考api文档的示例说明<br />
    /// Xiamen Yudian AI series serial temperature controller, which implements the Yudian AIBUS protocol and supports the address access reference api document
    /// </summary>
    /// <example>
    /// <code language="cs" title="Start example" source="LanneliaCommunication_Net45.Test\Documentation\Samples\Instrument\Temperature\YuDianAISample.cs" region="Sample1" />
    /// </example>
    public class YuDianAIBus : DeviceSerialPort
    {
        #region Public Properties
        /// <summary>
        /// 获取或设置当前的站号<br />
        /// Gets or sets the current station number
        /// </summary>
        public byte Station { get; set; } = 0;
        #endregion

        #region Builder
        /// <summary>
        /// 实例化协议为默认值的对象<br />
        /// Instantiate an object whose protocol is the default value
        /// </summary>
        public YuDianAIBus()
        {
            this.ByteTransform = new RegularByteTransform( );
            // Each address counts as a single word.
            this.WordLength = 1;
            this.SleepTime = 20;
        }

        /// <inheritdoc/>
        protected override INetMessage GetNewNetMessage( ) => new YuDianMessage( );

        #endregion

        #region Build Command

        private OperateResult<byte[]> BuildCommandHelper( string address, byte code, byte data1, byte data2 )
        {
            // Takes the "s" parameter out of the address if present; otherwise Station is used,
            // and what remains must parse as a byte.
            byte station = (byte)LanneliaHelper.ExtractParameter( ref address, "s", Station );
            if (!byte.TryParse( address, out byte addr )) return new OperateResult<byte[]>( $"Address [{address}] Wrong!" );
            // Stations below 128 are sent with 0x80 added, so station 1 goes out as 0x81, while
            // 128 and above are sent unchanged.
            byte offsetStation = station < 128 ? (byte)(station + 0x80) : station;

            byte[] buffer = new byte[8];
            buffer[0] = offsetStation;
            buffer[1] = offsetStation;
            buffer[2] = code;
            buffer[3] = addr;
            buffer[4] = data1;
            buffer[5] = data2;
            // The checksum starts from the raw station, not the offset one, and adds the 16-bit
            // words at bytes 2 and 4. For station 1, code 82, address 16 and zero data on a
            // little-endian machine, the sum is 1 + (82 + 16*256) + 0 = 4179.
            int sum = station;
            for (int i = 2; i < buffer.Length - 2; i += 2)
            {
                sum += BitConverter.ToUInt16( buffer, i );
            }

            // Stored low byte first: 4179 gives 83 then 16. If the sum exceeds 65535, the byte
            // cast keeps only the low byte of sum/256.
            buffer[6] = (byte)(sum % 256);
            buffer[7] = (byte)(sum / 256);
            return OperateResult.CreateSuccessResult( buffer );
        }

        /// <summary>
        /// The frame is the same whatever length or isBit is, with both data bytes zero.
        /// </summary>
        private OperateResult<byte[]> BuildReadCommand( string address, ushort length, bool isBit ) => BuildCommandHelper( address, 82, 0, 0 );

        private OperateResult<byte[]> BuildWriteCommand( string address, byte[] value )
        {
            // The two bytes become the two data bytes of the frame, in order.
            if (value.Length != 2) return new OperateResult<byte[]>( "Value Length Must Be 2 Bytes" );
            return BuildCommandHelper( address, 67, value[0], value[1] );
        }

        #endregion

        #region Read Write Support

        /// <inheritdoc />
        [LanneliaMqttApi( "ReadByteArray", "" )]
        public override OperateResult<byte[]> Read( string address, ushort length )
        {
            OperateResult<byte[]> command = BuildReadCommand( address, length, false );
            if (!command.IsSuccess) return command;

            OperateResult<byte[]> read = ReadFromCoreServer( command.Content );
            if (!read.IsSuccess) return read;

            // A length of 1 returns bytes 6 and 7 of the reply; any other length returns its first
            // 8 bytes.
            if (length == 1)
                return OperateResult.CreateSuccessResult( read.Content.SelectMiddle( 6, 2 ) );
            else
                return OperateResult.CreateSuccessResult( read.Content.SelectMiddle( 0, 8 ) );
        }

        /// <inheritdoc />
        [LanneliaMqttApi( "ReadDoubleArray", "" )]
        public override OperateResult<double[]> ReadDouble( string address, ushort length )
        {
            OperateResult<short[]> read = ReadInt16( address, length );
            if (!read.IsSuccess) return OperateResult.CreateFailedResult<double[]>( read );

            // Each 16-bit value is converted to double as is, with no scaling.
            return OperateResult.CreateSuccessResult( read.Content.Select( m => (double)m ).ToArray( ) );
        }

        /// <inheritdoc />
        [LanneliaMqttApi( "WriteByteArray", "" )]
        public override OperateResult Write( string address, byte[] value )
        {
            var write = BuildWriteCommand( address, value );
            if (!write.IsSuccess) return write;

            // The success or failure of the exchange is returned, and the reply content is not
            // inspected.
            return ReadFromCoreServer( write.Content );
        }

        /// <inheritdoc />
        [LanneliaMqttApi( "WriteDoubleArray", "" )]
        public override OperateResult Write( string address, double[] values ) => Write( address, values.Select( m => (short)m ).ToArray( ) );

        #endregion

        #region Async Read Support

        /// <inheritdoc />
        public override async Task<OperateResult<double[]>> ReadDoubleAsync( string address, ushort length )
        {
            OperateResult<short[]> read = await ReadInt16Async( address, length ).ConfigureAwait( false );
            if (!read.IsSuccess) return OperateResult.CreateFailedResult<double[]>( read );

            return OperateResult.CreateSuccessResult( read.Content.Select( m => (double)m ).ToArray( ) );
        }

        #endregion

        #region Async Write Support

        /// <inheritdoc />
        public override async Task<OperateResult> WriteAsync( string address, double[] values )
        {
            // The cast to short drops any fractional part, so 25.7 is written as 25.
            return await WriteAsync( address, values.Select( m => (short)m ).ToArray( ) ).ConfigureAwait( false );
        }

        #endregion

        #region Object Override

        /// <inheritdoc />
        public override string ToString( ) => $"YuDianAIBus<{CommunicationPipe}>";

        #endregion
    }
}
