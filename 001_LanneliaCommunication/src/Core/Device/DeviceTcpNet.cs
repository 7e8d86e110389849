using LanneliaCommunication.Core.Pipe;

namespace LanneliaCommunication.Core.Device
{
    /// <summary>
    /// 基于TCP的设备：地址，端口，连接及超时；第一次请求时自动连接<br />
    /// A device over TCP: address, port, connect and timeouts; the first request connects when not connected
    /// </summary>
    public class DeviceTcpNet : DeviceCommunication
    {
        private readonly PipeTcpNet pipe = new PipeTcpNet( "127.0.0.1", 0 );

        /// <summary>
        /// 实例化一个默认的对象<br />
        /// Instantiate a default object
        /// </summary>
        public DeviceTcpNet( ) => CommunicationPipe = pipe;

        /// <summary>设备的地址 / Device address</summary>
        public string IpAddress { get => pipe.IpAddress; set => pipe.IpAddress = value; }

        /// <summary>设备的端口 / Device port</summary>
        public int Port { get => pipe.Port; set => pipe.Port = value; }

        /// <summary>连接的超时时间，单位毫秒 / Connect timeout in milliseconds</summary>
        public int ConnectTimeOut { get => pipe.ConnectTimeOut; set => pipe.ConnectTimeOut = value; }

        /// <summary>连接设备 / Connect to the device</summary>
        public OperateResult ConnectServer( ) => OpenPipe( );

        /// <summary>断开连接 / Disconnect</summary>
        public OperateResult ConnectClose( ) => ClosePipe( );
    }
}
