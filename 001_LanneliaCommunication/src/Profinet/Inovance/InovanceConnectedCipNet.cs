using LanneliaCommunication;
using LanneliaCommunication.Core;
using LanneliaCommunication.Core.Device;
using LanneliaCommunication.Profinet.Omron;
using LanneliaCommunication.Reflection;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;


namespace LanneliaCommunication.Profinet.Inovance
{
    /// <summary>
    /// 汇川连接PLC的协议
    /// </summary>
    public class InovanceConnectedCipNet : OmronConnectedCipNet
    {
        /// <summary>
        /// Instantiate a communication object for Huichuan's PLC protocol.
        /// 实例化一个汇川的Inovance PLC的通讯对象
        /// </summary>
        public InovanceConnectedCipNet()
        {
            // Each CIP word on this controller spans two bytes, so word-based reads scale address
            // offsets by two.
            WordLength  = 2;
            ByteTransform = new RegularByteTransform();
        }

        /// <summary>
        /// Instantiate a communication object for Haichuan's PLC protocol, specifying its IP address and port number.
        /// 指定IP地址及端口号来实例化一个汇川的Inovance PLC的通讯对象
        /// </summary>
        /// <param name="ipAddress">Ip address of the PLC</param>
        /// <param name="port">Port of the PLC,Default:44818</param>
        public InovanceConnectedCipNet( string ipAddress, int port = 44818 ) : this( )
        {
            IpAddress = ipAddress;
            Port      = port;
        }

        /// <summary>
        /// Get the communication command for larger data packets, where O represents the send side, and T represents the receive side.
        /// 获取大的数据包的通讯指令,O代表发送端，T代表接收端
        /// </summary>
        /// <returns></returns>
        protected override byte[] GetLargeForwardOpen( ushort connectionID )
        {
            // Fixed Forward Open template; the fields below overwrite fixed offsets, so its byte
            // layout must not shift.
            byte[] buffer = "\r\n00 00 00 00 00 00 02 00 00 00 00 00 b2 00 34 00\r\n5b 02 20 06 24 01 0e 9c 02 00 00 80 01 00 fe 80\r\n02 00 1b 05 30 a7 2b 03 02 00 00 00 80 84 1e 00\r\ncc 07 00 42 80 84 1e 00 cc 07 00 42 a3 03 20 02\r\n24 01 2c 01".ToHexBytes();
            // Offsets 24 and 28 hold the O->T and T->O connection ids, written in the byte order
            // of BitConverter on the host.
            BitConverter.GetBytes( OTConnectionId ).CopyTo( buffer, 24 );
            BitConverter.GetBytes( TOConnectionId ).CopyTo( buffer, 28 );
            // The connection serial is the caller's id plus two, so each connection id yields a
            // distinct serial.
            BitConverter.GetBytes( (ushort)(2 + connectionID) ).CopyTo( buffer, 32 );                // 连接序号
            BitConverter.GetBytes( (ushort)0x1001 ).CopyTo( buffer, 34 );                            // 厂家代码
            // Four random bytes go into offsets 36 to 39 on every call, so two calls never produce
            // the same packet.
            LanneliaHelper.LanneliaRandom.GetBytes( 4 ).CopyTo( buffer, 36 );             // 产生随机数
            buffer[40] = ConnectionTimeoutMultiplier;                            // 连接过滤器

            return buffer;
        }

        /// <summary>
        /// Write a bool value to the tag of the plc
        /// </summary>
        /// <param name="address">Tag name of the plc</param>
        /// <param name="value">Bool value to be written</param>
        /// <returns>Whether the results are successfully written</returns>
        [LanneliaMqttApi("WriteBool", "")]
        public override OperateResult Write( string address, bool value )
        {
            // Type code 0x00C1 marks a single bool written as one byte: 0x01 for true, 0x00 for
            // false, with an element count of one.
            return WriteTag( address, 0x00C1, value ? new byte[] { 0x01 } : new byte[1], 1 );
        }

        /// <inheritdoc cref="Write(string, bool)"/>
        public override async Task<OperateResult> WriteAsync( string address, bool value )
        {
            return await WriteTagAsync( address, 0x00C1, value ? new byte[] { 0x01 } : new byte[1], 1 ).ConfigureAwait( false );
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            return $"InovanceConnectedCipNet<{CommunicationPipe}>";
        }
    }
}
