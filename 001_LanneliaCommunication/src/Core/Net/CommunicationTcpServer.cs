using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LanneliaCommunication.Core.Pipe;
using LanneliaCommunication.LogNet;

namespace LanneliaCommunication.Core.Net
{
    /// <summary>
    /// TCP服务器的基类：在IPv4上监听，每个接入的客户端包装为 <see cref="PipeTcpNet"/> 后在线程池中交给 <see cref="ThreadPoolLogin"/><br />
    /// Base of a TCP server: listens on IPv4 and hands each accepted client, wrapped in a <see cref="PipeTcpNet"/>,
    /// to <see cref="ThreadPoolLogin"/> on a worker
    /// </summary>
    public class CommunicationTcpServer
    {
        private Socket listener;

        /// <summary>
        /// 日志对象<br />
        /// The log
        /// </summary>
        public ILogNet LogNet { get; set; }

        /// <summary>
        /// 监听的端口，使用 0 启动时为系统分配的端口<br />
        /// The port listened on; after a start on port 0, the port the system gave
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// 服务器是否已经启动<br />
        /// Whether the server is started
        /// </summary>
        public bool IsStarted { get; private set; }

        /// <summary>
        /// 在指定的端口启动服务器<br />
        /// Start the server on the given port
        /// </summary>
        public void ServerStart( int port )
        {
            if (IsStarted) return;
            listener = new Socket( AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp );
            listener.Bind( new IPEndPoint( IPAddress.Any, port ) );
            listener.Listen( 500 );
            Port      = ((IPEndPoint)listener.LocalEndPoint).Port;
            IsStarted = true;
            listener.BeginAccept( AsyncAcceptCallback, listener );
        }

        /// <summary>
        /// 关闭服务器<br />
        /// Close the server
        /// </summary>
        public void ServerClose( )
        {
            IsStarted = false;
            NetSupport.CloseSocket( listener );
        }

        private void AsyncAcceptCallback( IAsyncResult iar )
        {
            if (!(iar.AsyncState is Socket server)) return;
            Socket client;
            try
            {
                client = server.EndAccept( iar );
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (Exception ex)
            {
                LogNet?.WriteException( ToString( ), ex );
                client = null;
            }

            if (client != null)
            {
                IPEndPoint endPoint = client.RemoteEndPoint as IPEndPoint;
                ThreadPool.QueueUserWorkItem( _ =>
                {
                    try
                    {
                        ThreadPoolLogin( new PipeTcpNet( client, endPoint ), endPoint );
                    }
                    catch (Exception ex)
                    {
                        NetSupport.CloseSocket( client );
                        LogNet?.WriteException( ToString( ), ex );
                    }
                } );
            }

            try
            {
                server.BeginAccept( AsyncAcceptCallback, server );
            }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// 处理一个接入的客户端，默认直接关闭<br />
        /// Handle one accepted client; by default it is closed
        /// </summary>
        protected virtual void ThreadPoolLogin( PipeTcpNet pipe, IPEndPoint endPoint )
        {
            pipe.CloseCommunication( );
        }
    }
}
