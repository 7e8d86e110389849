using System.Threading.Tasks;
using LanneliaCommunication.Core.IMessage;
using LanneliaCommunication.Core.Pipe;

namespace LanneliaCommunication.Core.Device
{
    /// <summary>
    /// 设备通信的基类：一问一答的报文交互，以及基于字节读写的各种类型的读写<br />
    /// Base of device communication: one request and one reply at a time, and the typed reads and writes
    /// built on the byte reads and writes
    /// </summary>
    public class DeviceCommunication
    {
        private readonly object requestLock = new object( );
        private bool pipeOpened = false;

        /// <summary>
        /// 数值与字节之间的转换<br />
        /// Conversion between numbers and bytes
        /// </summary>
        public IByteTransform ByteTransform { get; set; }

        /// <summary>
        /// 一个地址单位占几个字（16位）<br />
        /// How many words (16 bits) one address unit takes
        /// </summary>
        protected ushort WordLength { get; set; } = 1;

        /// <summary>
        /// 当前的通信管道<br />
        /// The current communication pipe
        /// </summary>
        public CommunicationPipe CommunicationPipe { get; protected set; }

        /// <summary>
        /// 接收的超时时间，单位毫秒<br />
        /// Receive timeout in milliseconds
        /// </summary>
        public int ReceiveTimeOut { get; set; } = 5000;

        /// <summary>
        /// 报文的格式<br />
        /// The message form
        /// </summary>
        protected virtual INetMessage GetNewNetMessage( ) => null;

        /// <summary>
        /// 检查回复并提取内容，默认原样返回<br />
        /// Check the reply and take its content; by default the reply as it is
        /// </summary>
        public virtual OperateResult<byte[]> UnpackResponseContent( byte[] send, byte[] response ) => OperateResult.CreateSuccessResult( response );

        /// <summary>
        /// 发送之后，接收之前的操作<br />
        /// Work between send and receive
        /// </summary>
        protected virtual void AfterSend( ) { }

        /// <summary>
        /// 打开管道<br />
        /// Open the pipe
        /// </summary>
        protected OperateResult OpenPipe( )
        {
            lock (requestLock)
            {
                CommunicationPipe.ReceiveTimeOut = ReceiveTimeOut;
                OperateResult open = CommunicationPipe.OpenCommunication( );
                pipeOpened = open.IsSuccess;
                return open;
            }
        }

        /// <summary>
        /// 关闭管道<br />
        /// Close the pipe
        /// </summary>
        protected OperateResult ClosePipe( )
        {
            lock (requestLock)
            {
                pipeOpened = false;
                return CommunicationPipe.CloseCommunication( );
            }
        }

        /// <summary>
        /// 发送一条报文，并接收一条由 <see cref="GetNewNetMessage"/> 分帧的完整回复，返回经过 <see cref="UnpackResponseContent"/> 的回复；同一时间只有一个请求，失败后关闭管道，下次请求重新打开<br />
        /// Send one request and receive one whole reply framed by <see cref="GetNewNetMessage"/>, given back through
        /// <see cref="UnpackResponseContent"/>. One request at a time; a failure closes the pipe and the next
        /// request opens it again.
        /// </summary>
        public OperateResult<byte[]> ReadFromCoreServer( byte[] send )
        {
            lock (requestLock)
            {
                if (!pipeOpened)
                {
                    OperateResult open = OpenPipe( );
                    if (!open.IsSuccess) return OperateResult.CreateFailedResult<byte[]>( open );
                }

                OperateResult sendResult = CommunicationPipe.Send( send );
                if (!sendResult.IsSuccess)
                {
                    ClosePipe( );
                    return OperateResult.CreateFailedResult<byte[]>( sendResult );
                }

                AfterSend( );
                OperateResult<byte[]> receive = CommunicationPipe.ReceiveMessage( GetNewNetMessage( ), send );
                if (!receive.IsSuccess)
                {
                    ClosePipe( );
                    return receive;
                }

                return UnpackResponseContent( send, receive.Content );
            }
        }

        /// <inheritdoc cref="ReadFromCoreServer(byte[])"/>
        public Task<OperateResult<byte[]>> ReadFromCoreServerAsync( byte[] send ) => Task.Run( ( ) => ReadFromCoreServer( send ) );

        #region Virtual Read Write

        /// <summary>
        /// 读取字节数据，length 为地址单位的个数<br />
        /// Read bytes; length counts address units
        /// </summary>
        public virtual OperateResult<byte[]> Read( string address, ushort length ) => new OperateResult<byte[]>( "Not supported function" );

        /// <summary>
        /// 写入字节数据<br />
        /// Write bytes
        /// </summary>
        public virtual OperateResult Write( string address, byte[] value ) => new OperateResult( "Not supported function" );

        /// <summary>
        /// 读取bool数据<br />
        /// Read bools
        /// </summary>
        public virtual OperateResult<bool[]> ReadBool( string address, ushort length ) => new OperateResult<bool[]>( "Not supported function" );

        /// <summary>
        /// 写入bool数据<br />
        /// Write bools
        /// </summary>
        public virtual OperateResult Write( string address, bool[] value ) => new OperateResult( "Not supported function" );

        /// <summary>
        /// 读取double数据<br />
        /// Read doubles
        /// </summary>
        public virtual OperateResult<double[]> ReadDouble( string address, ushort length ) =>
            ByteTransformHelper( Read( address, (ushort)(length * WordLength * 4) ), m => ByteTransform.TransDouble( m, 0, length ) );

        /// <summary>
        /// 写入double数据<br />
        /// Write doubles
        /// </summary>
        public virtual OperateResult Write( string address, double[] values ) => Write( address, ByteTransform.TransByte( values ) );

        /// <inheritdoc cref="Read(string, ushort)"/>
        public virtual Task<OperateResult<byte[]>> ReadAsync( string address, ushort length ) => Task.Run( ( ) => Read( address, length ) );

        /// <inheritdoc cref="Write(string, byte[])"/>
        public virtual Task<OperateResult> WriteAsync( string address, byte[] value ) => Task.Run( ( ) => Write( address, value ) );

        /// <inheritdoc cref="ReadBool(string, ushort)"/>
        public virtual Task<OperateResult<bool[]>> ReadBoolAsync( string address, ushort length ) => Task.Run( ( ) => ReadBool( address, length ) );

        /// <inheritdoc cref="Write(string, bool[])"/>
        public virtual Task<OperateResult> WriteAsync( string address, bool[] value ) => Task.Run( ( ) => Write( address, value ) );

        /// <inheritdoc cref="ReadDouble(string, ushort)"/>
        public virtual async Task<OperateResult<double[]>> ReadDoubleAsync( string address, ushort length ) =>
            ByteTransformHelper( await ReadAsync( address, (ushort)(length * WordLength * 4) ).ConfigureAwait( false ), m => ByteTransform.TransDouble( m, 0, length ) );

        /// <inheritdoc cref="Write(string, double[])"/>
        public virtual Task<OperateResult> WriteAsync( string address, double[] values ) => WriteAsync( address, ByteTransform.TransByte( values ) );

        #endregion

        #region Typed Read Write

        /// <summary>读取一个bool / Read one bool</summary>
        public OperateResult<bool> ReadBool( string address ) => First( ReadBool( address, 1 ) );

        /// <summary>写入一个bool / Write one bool</summary>
        public OperateResult Write( string address, bool value ) => Write( address, new bool[] { value } );

        /// <summary>读取short数组 / Read shorts</summary>
        public OperateResult<short[]> ReadInt16( string address, ushort length ) =>
            ByteTransformHelper( Read( address, (ushort)(length * WordLength) ), m => ByteTransform.TransInt16( m, 0, length ) );

        /// <summary>读取一个short / Read one short</summary>
        public OperateResult<short> ReadInt16( string address ) => First( ReadInt16( address, 1 ) );

        /// <summary>读取int数组 / Read ints</summary>
        public OperateResult<int[]> ReadInt32( string address, ushort length ) =>
            ByteTransformHelper( Read( address, (ushort)(length * WordLength * 2) ), m => ByteTransform.TransInt32( m, 0, length ) );

        /// <summary>读取一个int / Read one int</summary>
        public OperateResult<int> ReadInt32( string address ) => First( ReadInt32( address, 1 ) );

        /// <summary>读取float数组 / Read floats</summary>
        public OperateResult<float[]> ReadFloat( string address, ushort length ) =>
            ByteTransformHelper( Read( address, (ushort)(length * WordLength * 2) ), m => ByteTransform.TransSingle( m, 0, length ) );

        /// <summary>读取一个float / Read one float</summary>
        public OperateResult<float> ReadFloat( string address ) => First( ReadFloat( address, 1 ) );

        /// <summary>读取一个double / Read one double</summary>
        public OperateResult<double> ReadDouble( string address ) => First( ReadDouble( address, 1 ) );

        /// <summary>写入short数组 / Write shorts</summary>
        public OperateResult Write( string address, short[] values ) => Write( address, ByteTransform.TransByte( values ) );

        /// <summary>写入一个short / Write one short</summary>
        public OperateResult Write( string address, short value ) => Write( address, new short[] { value } );

        /// <summary>写入int数组 / Write ints</summary>
        public OperateResult Write( string address, int[] values ) => Write( address, ByteTransform.TransByte( values ) );

        /// <summary>写入一个int / Write one int</summary>
        public OperateResult Write( string address, int value ) => Write( address, new int[] { value } );

        /// <summary>写入float数组 / Write floats</summary>
        public OperateResult Write( string address, float[] values ) => Write( address, ByteTransform.TransByte( values ) );

        /// <summary>写入一个float / Write one float</summary>
        public OperateResult Write( string address, float value ) => Write( address, new float[] { value } );

        /// <summary>写入一个double / Write one double</summary>
        public OperateResult Write( string address, double value ) => Write( address, new double[] { value } );

        /// <inheritdoc cref="ReadInt16(string, ushort)"/>
        public async Task<OperateResult<short[]>> ReadInt16Async( string address, ushort length ) =>
            ByteTransformHelper( await ReadAsync( address, (ushort)(length * WordLength) ).ConfigureAwait( false ), m => ByteTransform.TransInt16( m, 0, length ) );

        /// <inheritdoc cref="ReadInt16(string)"/>
        public async Task<OperateResult<short>> ReadInt16Async( string address ) => First( await ReadInt16Async( address, 1 ).ConfigureAwait( false ) );

        /// <inheritdoc cref="ReadInt32(string, ushort)"/>
        public async Task<OperateResult<int[]>> ReadInt32Async( string address, ushort length ) =>
            ByteTransformHelper( await ReadAsync( address, (ushort)(length * WordLength * 2) ).ConfigureAwait( false ), m => ByteTransform.TransInt32( m, 0, length ) );

        /// <inheritdoc cref="ReadFloat(string, ushort)"/>
        public async Task<OperateResult<float[]>> ReadFloatAsync( string address, ushort length ) =>
            ByteTransformHelper( await ReadAsync( address, (ushort)(length * WordLength * 2) ).ConfigureAwait( false ), m => ByteTransform.TransSingle( m, 0, length ) );

        /// <inheritdoc cref="ReadDouble(string)"/>
        public async Task<OperateResult<double>> ReadDoubleAsync( string address ) => First( await ReadDoubleAsync( address, 1 ).ConfigureAwait( false ) );

        /// <inheritdoc cref="Write(string, short[])"/>
        public Task<OperateResult> WriteAsync( string address, short[] values ) => WriteAsync( address, ByteTransform.TransByte( values ) );

        /// <inheritdoc cref="Write(string, short)"/>
        public Task<OperateResult> WriteAsync( string address, short value ) => WriteAsync( address, new short[] { value } );

        /// <inheritdoc cref="Write(string, int[])"/>
        public Task<OperateResult> WriteAsync( string address, int[] values ) => WriteAsync( address, ByteTransform.TransByte( values ) );

        /// <inheritdoc cref="Write(string, float[])"/>
        public Task<OperateResult> WriteAsync( string address, float[] values ) => WriteAsync( address, ByteTransform.TransByte( values ) );

        /// <inheritdoc cref="Write(string, double)"/>
        public Task<OperateResult> WriteAsync( string address, double value ) => WriteAsync( address, new double[] { value } );

        private static OperateResult<T> ByteTransformHelper<T>( OperateResult<byte[]> read, System.Func<byte[], T> trans )
        {
            if (!read.IsSuccess) return OperateResult.CreateFailedResult<T>( read );
            try
            {
                return OperateResult.CreateSuccessResult( trans( read.Content ) );
            }
            catch (System.Exception ex)
            {
                return new OperateResult<T>( "Data transform failed: " + ex.Message + " Source: " + read.Content.ToHexString( ' ' ) );
            }
        }

        private static OperateResult<T> First<T>( OperateResult<T[]> read ) =>
            read.IsSuccess ? OperateResult.CreateSuccessResult( read.Content[0] ) : OperateResult.CreateFailedResult<T>( read );

        #endregion
    }
}
