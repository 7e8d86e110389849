using System.Net.Sockets;

namespace LanneliaCommunication.Core.Net
{
    /// <summary>
    /// 网络的辅助方法<br />
    /// Network helpers
    /// </summary>
    public static class NetSupport
    {
        /// <summary>
        /// 关闭套接字，忽略任何异常，可以传入null<br />
        /// Close a socket, ignoring any exception; null is allowed
        /// </summary>
        public static void CloseSocket( Socket socket )
        {
            if (socket == null) return;
            try { socket.Shutdown( SocketShutdown.Both ); } catch { }
            try { socket.Close( ); } catch { }
        }
    }
}
