using System.Text;
using LanneliaCommunication.Core.IMessage;
using LanneliaCommunication.Core.Pipe;
using LanneliaCommunication.LogNet;

namespace LanneliaCommunication.Core.Net
{
    /// <summary>
    /// 基于TCP的客户端的基类：地址，端口，超时，连接及断开的钩子，发送及接收的日志<br />
    /// Base of a TCP client: address, port, timeouts, connect and disconnect hooks, send and receive logging
    /// </summary>
    public class TcpNetCommunication
    {
        private PipeTcpNet pipe = new PipeTcpNet( "127.0.0.1", 0 );

        /// <summary>
        /// 远程的地址<br />
        /// Remote address
        /// </summary>
        public string IpAddress { get => pipe.IpAddress; set => pipe.IpAddress = value; }

        /// <summary>
        /// 远程的端口<br />
        /// Remote port
        /// </summary>
        public int Port { get => pipe.Port; set => pipe.Port = value; }

        /// <summary>
        /// 连接的超时时间，单位毫秒<br />
        /// Connect timeout in milliseconds
        /// </summary>
        public int ConnectTimeOut { get => pipe.ConnectTimeOut; set => pipe.ConnectTimeOut = value; }

        /// <summary>
        /// 接收的超时时间，单位毫秒<br />
        /// Receive timeout in milliseconds
        /// </summary>
        public int ReceiveTimeOut { get => pipe.ReceiveTimeOut; set => pipe.ReceiveTimeOut = value; }

        /// <summary>
        /// 日志对象<br />
        /// The log
        /// </summary>
        public ILogNet LogNet { get; set; }

        /// <summary>
        /// 日志中的报文是否以十六进制显示，否则由 <see cref="GetLogTextFromBinary"/> 决定<br />
        /// Whether messages are logged as hex; otherwise <see cref="GetLogTextFromBinary"/> decides
        /// </summary>
        public bool LogMsgFormatBinary { get; set; } = true;

        /// <summary>
        /// 当前的通信管道<br />
        /// The current communication pipe
        /// </summary>
        public CommunicationPipe CommunicationPipe => pipe;

        /// <summary>
        /// 报文的格式<br />
        /// The message form
        /// </summary>
        protected virtual INetMessage GetNewNetMessage( ) => null;

        /// <summary>
        /// 连接成功之后的初始化<br />
        /// Initialization after the connection is made
        /// </summary>
        protected virtual OperateResult InitializationOnConnect( ) => OperateResult.CreateSuccessResult( );

        /// <summary>
        /// 断开连接之前的操作<br />
        /// Work done before disconnecting
        /// </summary>
        protected virtual OperateResult ExtraOnDisconnect( ) => OperateResult.CreateSuccessResult( );

        /// <summary>
        /// 日志中报文的文本<br />
        /// The text of a message in the log
        /// </summary>
        protected virtual string GetLogTextFromBinary( PipeSession session, byte[] content ) => LogMsgFormatBinary ? content.ToHexString( ' ' ) : Encoding.ASCII.GetString( content );

        /// <summary>
        /// 记录发送的报文<br />
        /// Log a message sent
        /// </summary>
        protected void LogSendMessage( byte[] content ) => LogNet?.WriteDebug( ToString( ), "Send : " + GetLogTextFromBinary( null, content ) );

        /// <summary>
        /// 记录接收的报文<br />
        /// Log a message received
        /// </summary>
        protected void LogRevcMessage( byte[] content ) => LogNet?.WriteDebug( ToString( ), "Receive : " + GetLogTextFromBinary( null, content ) );

        /// <summary>
        /// 连接服务器，并执行 <see cref="InitializationOnConnect"/><br />
        /// Connect to the server, then run <see cref="InitializationOnConnect"/>
        /// </summary>
        public OperateResult ConnectServer( )
        {
            OperateResult open = pipe.OpenCommunication( );
            if (!open.IsSuccess) return open;

            OperateResult init = InitializationOnConnect( );
            if (!init.IsSuccess) pipe.CloseCommunication( );
            return init;
        }

        /// <summary>
        /// 执行 <see cref="ExtraOnDisconnect"/> 之后断开连接<br />
        /// Run <see cref="ExtraOnDisconnect"/>, then disconnect
        /// </summary>
        public OperateResult ConnectClose( )
        {
            OperateResult extra = ExtraOnDisconnect( );
            pipe.CloseCommunication( );
            return extra;
        }
    }
}
