using System;
using LanneliaCommunication.Core.IMessage;

namespace LanneliaCommunication.Core.Pipe
{
    /// <summary>
    /// 数据通信的管道基类，网口或是串口：打开，关闭，发送，接收，以及按照报文格式接收一条完整的报文<br />
    /// Base of a communication pipe, network or serial: open, close, send, receive, and receive one whole
    /// message framed by a message form
    /// </summary>
    public abstract class CommunicationPipe
    {
        private byte[] rest = new byte[0];                           // 上次接收多出来的数据，留给下一次
        private readonly object restLock = new object( );

        /// <summary>
        /// 接收数据的超时时间，单位毫秒<br />
        /// Receive timeout in milliseconds
        /// </summary>
        public int ReceiveTimeOut { get; set; } = 10000;

        /// <summary>
        /// 打开管道<br />
        /// Open the pipe
        /// </summary>
        public abstract OperateResult OpenCommunication( );

        /// <summary>
        /// 关闭管道，可以重复调用<br />
        /// Close the pipe; safe to repeat
        /// </summary>
        public abstract OperateResult CloseCommunication( );

        /// <summary>
        /// 发送指定的一段数据<br />
        /// Send a slice of the data
        /// </summary>
        public abstract OperateResult Send( byte[] data, int offset, int size );

        /// <summary>
        /// 发送全部的数据<br />
        /// Send all of the data
        /// </summary>
        public OperateResult Send( byte[] data ) => Send( data, 0, data.Length );

        /// <summary>
        /// 接收一次数据，最多 length 个字节，返回实际的字节数，0 表示对方已经关闭；timeOut 为本次的超时时间<br />
        /// Receive once, at most length bytes, giving the count received (0 when the other side closed);
        /// timeOut applies to this call
        /// </summary>
        public OperateResult<int> Receive( byte[] buffer, int offset, int length, int timeOut, Action<long, long> reportProgress )
        {
            lock (restLock)
            {
                if (rest.Length > 0 && length > 0)
                {
                    int count = Math.Min( length, rest.Length );
                    Array.Copy( rest, 0, buffer, offset, count );
                    rest = rest.RemoveBegin( count );
                    reportProgress?.Invoke( count, length );
                    return OperateResult.CreateSuccessResult( count );
                }
            }
            OperateResult<int> receive = ReceiveCore( buffer, offset, length, timeOut );
            if (receive.IsSuccess) reportProgress?.Invoke( receive.Content, length );
            return receive;
        }

        /// <summary>
        /// 从底层接收一次数据<br />
        /// Receive once from the device underneath
        /// </summary>
        protected abstract OperateResult<int> ReceiveCore( byte[] buffer, int offset, int length, int timeOut );

        /// <summary>
        /// 按照报文格式接收一条完整的报文：结束字符的报文接收到结束字符为止，其他的先接收报文头，再接收报文头指出的长度<br />
        /// Receive one whole message: up to the end characters for a <see cref="SpecifiedCharacterMessage"/>; for
        /// others the head first, then the length the head gives
        /// </summary>
        /// <param name="netMessage">报文格式</param>
        /// <param name="sendValue">本次请求发送的数据；这里不使用 / the request sent; not used here</param>
        /// <param name="useActivePush">这里不使用，每次接收最多等待 ReceiveTimeOut / not used here: each receive waits up to ReceiveTimeOut</param>
        /// <param name="reportProgress">接收进度报告</param>
        /// <param name="logMessage">接收到完整报文后的回调</param>
        public OperateResult<byte[]> ReceiveMessage( INetMessage netMessage, byte[] sendValue = null, bool useActivePush = true, Action<long, long> reportProgress = null, Action<byte[]> logMessage = null )
        {
            OperateResult<byte[]> result = netMessage is SpecifiedCharacterMessage specified ?
                ReceiveBySpecified( specified, reportProgress ) : ReceiveByHead( netMessage, reportProgress );
            if (result.IsSuccess) logMessage?.Invoke( result.Content );
            return result;
        }

        private OperateResult<byte[]> ReceiveBySpecified( SpecifiedCharacterMessage message, Action<long, long> reportProgress )
        {
            byte[] buffer = new byte[4096];
            while (true)
            {
                lock (restLock)
                {
                    int length = message.GetMessageLength( rest, rest.Length );
                    if (length > 0)
                    {
                        byte[] line = rest.SelectMiddle( 0, length );
                        rest = rest.RemoveBegin( length );
                        return OperateResult.CreateSuccessResult( line );
                    }
                }

                OperateResult<int> receive = ReceiveCore( buffer, 0, buffer.Length, ReceiveTimeOut );
                if (!receive.IsSuccess) return OperateResult.CreateFailedResult<byte[]>( receive );
                if (receive.Content == 0) return new OperateResult<byte[]>( "Remote closed the connection." );
                reportProgress?.Invoke( receive.Content, -1 );

                lock (restLock)
                {
                    byte[] join = new byte[rest.Length + receive.Content];
                    rest.CopyTo( join, 0 );
                    Array.Copy( buffer, 0, join, rest.Length, receive.Content );
                    rest = join;
                }
            }
        }

        private OperateResult<byte[]> ReceiveByHead( INetMessage message, Action<long, long> reportProgress )
        {
            OperateResult<byte[]> head = ReceiveLength( message.ProtocolHeadBytesLength, reportProgress );
            if (!head.IsSuccess) return head;

            message.HeadBytes = head.Content;
            int contentLength = message.GetContentLengthByHeadBytes( );
            if (contentLength <= 0) return head;

            OperateResult<byte[]> content = ReceiveLength( contentLength, reportProgress );
            if (!content.IsSuccess) return content;

            byte[] buffer = new byte[head.Content.Length + content.Content.Length];
            head.Content.CopyTo( buffer, 0 );
            content.Content.CopyTo( buffer, head.Content.Length );
            return OperateResult.CreateSuccessResult( buffer );
        }

        private OperateResult<byte[]> ReceiveLength( int length, Action<long, long> reportProgress )
        {
            byte[] buffer = new byte[length];
            int already = 0;
            while (already < length)
            {
                OperateResult<int> receive = Receive( buffer, already, length - already, ReceiveTimeOut, null );
                if (!receive.IsSuccess) return OperateResult.CreateFailedResult<byte[]>( receive );
                if (receive.Content == 0) return new OperateResult<byte[]>( "Remote closed the connection." );
                already += receive.Content;
                reportProgress?.Invoke( already, length );
            }
            return OperateResult.CreateSuccessResult( buffer );
        }
    }
}
