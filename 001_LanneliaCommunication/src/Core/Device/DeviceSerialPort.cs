using System.IO.Ports;
using LanneliaCommunication.Core.Pipe;

namespace LanneliaCommunication.Core.Device
{
    /// <summary>
    /// 基于串口的设备：串口参数，打开及关闭，发送和接收之间的等待时间；第一次请求时自动打开<br />
    /// A device on a serial port: port settings, open and close, a wait between send and read; the first request
    /// opens the port when not open
    /// </summary>
    public class DeviceSerialPort : DeviceCommunication
    {
        private readonly PipeSerialPort pipe = new PipeSerialPort( );

        /// <summary>
        /// 实例化一个默认的对象<br />
        /// Instantiate a default object
        /// </summary>
        public DeviceSerialPort( ) => CommunicationPipe = pipe;

        /// <summary>
        /// 发送之后等待多少毫秒再接收<br />
        /// Milliseconds to wait after sending before reading
        /// </summary>
        public int SleepTime { get; set; }

        /// <summary>
        /// 设置串口参数，例如 "/dev/ttyUSB0", 9600<br />
        /// Set the serial settings, such as "/dev/ttyUSB0", 9600
        /// </summary>
        public void SerialPortSetting( string portName, int baudRate = 9600, int dataBits = 8, StopBits stopBits = StopBits.One, Parity parity = Parity.None ) =>
            pipe.SerialPortSetting( portName, baudRate, dataBits, stopBits, parity );

        /// <summary>打开串口 / Open the port</summary>
        public OperateResult Open( ) => OpenPipe( );

        /// <summary>关闭串口 / Close the port</summary>
        public OperateResult Close( ) => ClosePipe( );

        /// <inheritdoc/>
        protected override void AfterSend( ) => LanneliaHelper.ThreadSleep( SleepTime );
    }
}
