/*
 * Wraps one System.IO.Ports.SerialPort as a CommunicationPipe and turns every open, close, send
 * and receive error into a failed OperateResult. SerialPortSetting fills in the line settings,
 * OpenCommunication opens the port, and Send and ReceiveCore then use it. The same port object is
 * kept for the pipe's lifetime, so a closed pipe can be opened again.
 */
using System;
using System.IO.Ports;

namespace LanneliaCommunication.Core.Pipe
{
    /// <summary>
    /// 基于串口的管道<br />
    /// A serial port pipe
    /// </summary>
    public class PipeSerialPort : CommunicationPipe
    {
        /// <summary>
        /// Created once with the pipe. Call SerialPortSetting while the port is closed, because
        /// SerialPort refuses a new PortName on an open port and that exception is not caught
        /// there.
        /// </summary>
        private readonly SerialPort serialPort = new SerialPort( );

        /// <summary>
        /// 设置串口的参数<br />
        /// Set the serial port's settings
        /// </summary>
        public void SerialPortSetting( string portName, int baudRate, int dataBits, StopBits stopBits, Parity parity )
        {
            serialPort.PortName = portName;
            serialPort.BaudRate = baudRate;
            serialPort.DataBits = dataBits;
            serialPort.StopBits = stopBits;
            serialPort.Parity   = parity;
        }

        /// <summary>
        /// 串口是否已经打开<br />
        /// Whether the port is open
        /// </summary>
        public bool IsOpen => serialPort.IsOpen;

        /// <inheritdoc/>
        public override OperateResult OpenCommunication( )
        {
            try
            {
                // The IsOpen check makes a second OpenCommunication return success instead of
                // failing on an already open port.
                if (!serialPort.IsOpen) serialPort.Open( );
                return OperateResult.CreateSuccessResult( );
            }
            catch (Exception ex)
            {
                // An unknown port name or a port in use elsewhere lands here, with the port name
                // added to the message.
                return new OperateResult( $"Open {serialPort.PortName} failed: " + ex.Message );
            }
        }

        /// <inheritdoc/>
        public override OperateResult CloseCommunication( )
        {
            try
            {
                // Closing an already closed pipe is not an error and returns success.
                if (serialPort.IsOpen) serialPort.Close( );
                return OperateResult.CreateSuccessResult( );
            }
            catch (Exception ex)
            {
                return new OperateResult( ex.Message );
            }
        }

        /// <inheritdoc/>
        public override OperateResult Send( byte[] data, int offset, int size )
        {
            try
            {
                // Writing to a port that is not open throws, and the catch below turns that into a
                // failed result.
                serialPort.Write( data, offset, size );
                return OperateResult.CreateSuccessResult( );
            }
            catch (Exception ex)
            {
                return new OperateResult( $"Send to {serialPort.PortName} failed: " + ex.Message );
            }
        }

        /// <inheritdoc/>
        protected override OperateResult<int> ReceiveCore( byte[] buffer, int offset, int length, int timeOut )
        {
            try
            {
                // The timeout is in milliseconds and stays set on the port until the next receive
                // replaces it.
                serialPort.ReadTimeout = timeOut;
                // Content is the number of bytes Read returned, which can be fewer than length.
                return OperateResult.CreateSuccessResult( serialPort.Read( buffer, offset, length ) );
            }
            catch (TimeoutException)
            {
                // A timeout gets its own message carrying the timeout value, so callers can tell
                // it from other read errors.
                return new OperateResult<int>( $"Receive from {serialPort.PortName} timeout: {timeOut}" );
            }
            catch (Exception ex)
            {
                return new OperateResult<int>( $"Receive from {serialPort.PortName} failed: " + ex.Message );
            }
        }

        /// <inheritdoc/>
        public override string ToString( ) => $"PipeSerialPort[{serialPort.PortName}]";
    }
}
