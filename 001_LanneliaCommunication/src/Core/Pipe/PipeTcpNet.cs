/*
 * A TCP pipe that either connects to IpAddress:Port itself or wraps a socket that is already
 * connected. OpenCommunication connects a new socket with a timeout. Only after that succeeds does
 * it swap the socket in under socketLock, closing the previous one. CloseCommunication closes
 * under the same lock. Send and ReceiveCore use whatever socket the field holds at that moment,
 * and every error comes back as a failed OperateResult.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace LanneliaCommunication.Core.Pipe
{
    /// <summary>
    /// 基于TCP的管道，可以主动连接服务器，也可以包装服务器接收到的客户端连接<br />
    /// A TCP pipe: connects to a server, or wraps a connection a server accepted
    /// </summary>
    public class PipeTcpNet : CommunicationPipe
    {
        /// <summary>
        /// Stays null after the address constructor until the first successful OpenCommunication,
        /// and is replaced on each reopen.
        /// </summary>
        private Socket socket;
        /// <summary>
        /// Makes the close-old and store-new steps of OpenCommunication and the close in
        /// CloseCommunication happen one at a time.
        /// </summary>
        private readonly object socketLock = new object( );

        /// <summary>
        /// 指定远程的地址及端口<br />
        /// With the remote address and port
        /// </summary>
        public PipeTcpNet( string ipAddress, int port )
        {
            IpAddress = ipAddress;
            Port      = port;
        }

        /// <summary>
        /// 包装一个已经连接的套接字，例如服务器接收的客户端<br />
        /// Wrap a connected socket, such as a client a server accepted
        /// </summary>
        public PipeTcpNet( Socket socket, IPEndPoint endPoint )
        {
            this.socket = socket;
            // A null endPoint leaves IpAddress null and Port 0. These are used only in messages,
            // unless OpenCommunication is called later, where parsing the null address fails
            // inside the try.
            IpAddress   = endPoint?.Address.ToString( );
            Port        = endPoint?.Port ?? 0;
        }

        /// <summary>
        /// 远程的地址<br />
        /// Remote address
        /// </summary>
        public string IpAddress { get; set; }

        /// <summary>
        /// 远程的端口<br />
        /// Remote port
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// 连接的超时时间，单位毫秒<br />
        /// Connect timeout in milliseconds
        /// </summary>
        public int ConnectTimeOut { get; set; } = 10000;

        /// <summary>
        /// 当前的套接字<br />
        /// The current socket
        /// </summary>
        public Socket Socket => socket;

        /// <inheritdoc/>
        public override OperateResult OpenCommunication( )
        {
            // Each attempt builds a fresh IPv4 socket, so a failed attempt never touches the
            // socket currently held.
            Socket client = new Socket( AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp );
            try
            {
                // IPAddress.Parse accepts only a literal address, so a host name fails here. Wait
                // returns false after ConnectTimeOut milliseconds (10000 by default). A refused
                // connection instead makes Wait throw an AggregateException, which is why the
                // catch reports the inner exception.
                if (!client.ConnectAsync( IPAddress.Parse( IpAddress ), Port ).Wait( ConnectTimeOut ))
                {
                    // The socket that never connected is closed and dropped; the previously held
                    // socket stays as it was.
                    client.Close( );
                    return new OperateResult( $"Connect {IpAddress}:{Port} timeout: {ConnectTimeOut}" );
                }
            }
            catch (Exception ex)
            {
                client.Close( );
                return new OperateResult( $"Connect {IpAddress}:{Port} failed: " + (ex.InnerException ?? ex).Message );
            }
            lock (socketLock)
            {
                // The old socket goes to NetSupport.CloseSocket before it is replaced, so a reopen
                // does not leave the earlier connection behind.
                NetSupportClose( socket );
                socket = client;
            }
            return OperateResult.CreateSuccessResult( );
        }

        /// <inheritdoc/>
        public override OperateResult CloseCommunication( )
        {
            lock (socketLock)
            {
                NetSupportClose( socket );
            }
            return OperateResult.CreateSuccessResult( );
        }

        /// <inheritdoc/>
        public override OperateResult Send( byte[] data, int offset, int size )
        {
            try
            {
                int already = 0;
                while (already < size) already += socket.Send( data, offset + already, size - already, SocketFlags.None );
                return OperateResult.CreateSuccessResult( );
            }
            catch (Exception ex)
            {
                return new OperateResult( $"Send to {this} failed: " + ex.Message );
            }
        }

        /// <inheritdoc/>
        protected override OperateResult<int> ReceiveCore( byte[] buffer, int offset, int length, int timeOut )
        {
            try
            {
                socket.ReceiveTimeout = timeOut;
                // Content is the number of bytes received. A 0 from Receive, which Socket returns
                // when the peer has closed, still comes back as success.
                return OperateResult.CreateSuccessResult( socket.Receive( buffer, offset, length, SocketFlags.None ) );
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
            {
                return new OperateResult<int>( $"Receive from {this} timeout: {timeOut}" );
            }
            catch (Exception ex)
            {
                return new OperateResult<int>( $"Receive from {this} failed: " + ex.Message );
            }
        }

        private static void NetSupportClose( Socket socket )
        {
            Net.NetSupport.CloseSocket( socket );
        }

        /// <inheritdoc/>
        public override string ToString( ) => $"PipeTcpNet[{IpAddress}:{Port}]";
    }
}
