using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using LanneliaCommunication;
using LanneliaCommunication.Core;
using LanneliaCommunication.Core.IMessage;
using LanneliaCommunication.Core.Types;
using LanneliaCommunication.Core.Device;
using LanneliaCommunication.Reflection;

namespace LanneliaCommunication.Profinet.Inovance
{
    /// <summary>
    /// 汇川PLC的EasyNet通信类<br />
    /// Communication class of Inovance PLC EasyNet
    /// </summary>
    public class InovanceEasyNet : DeviceTcpNet
    {
        #region Constructor

        /// <summary>
        /// Instantiate a communication object for Huichuan's PLC (RDO protocol)
        /// 实例化一个汇川PLC的通讯对象, RDO协议
        /// </summary>
        public InovanceEasyNet( )
        {
            // Multi-byte values are decoded with the regular byte transform, and one address unit
            // counts as one word.
            ByteTransform = new RegularByteTransform( );
            WordLength = 1;
        }

        /// <summary>
        /// Instantiates a communication object for Haichuan PLC (RDO protocol), specifying its IP address and port number
        /// </summary>
        /// <param name="ipAddress">PLC IP address</param>
        /// <param name="port">PLC port number</param>
        public InovanceEasyNet( string ipAddress, int port ) : this( )
        {
            IpAddress = ipAddress;
            Port = port;
        }


        #endregion

        #region Private Member

        /// <inheritdoc/>
        protected override INetMessage GetNewNetMessage()
        {
            return new InovanceEasyNetMessage();
        }


        /// <summary>
        /// Check whether the response returned by the server is correct, and extract the data part of the response。
        /// 检查下服务器返回的响应是否正确，并提取响应的数据部分
        /// </summary>
        /// <param name="send">Bytes sent</param>
        /// <param name="response">Receive data</param>
        /// <returns></returns>
        public override OperateResult<byte[]> UnpackResponseContent( byte[] send, byte[] response )
        {
            // Nine bytes are the minimum needed to inspect the status byte at index 8.
            if (response.Length < 9)
                return new OperateResult<byte[]>("Received data length is too short: " + response.Length + " Source: " + response.ToHexString(' '));

            // 响应失败的验证
            if (response.Length >= 9 && response[8] == 0x0F)
            {
                // 后面2个字节表示错误原因
                int err = response.Length >= 0x0E ? BitConverter.ToUInt16(response, 10) : 10000;
                return new OperateResult<byte[]>(err, "PLC returned an error code: " + err + " Source: " + response.ToHexString(' '));
            }

            // Responses that are not errors go through the base unpacking.
            return base.UnpackResponseContent(send, response);
        }

        #endregion

        #region Read Support

        /// <summary>
        /// Read the byte type data of the plc, it is suggested that the length is an integer multiple of 16<br />
        /// 读取PLC的byte类型的数据, 建议长度为16的整数倍
        /// </summary>
        /// <param name="address">Address, such as W10, W100, D200</param>
        /// <param name="length">Number of read length, it is recommended that the integer multiple of 16 can meet the communication performance</param>
        /// <returns>Whether the results are successfully read</returns>
        [LanneliaMqttApi("ReadByteArray", "")]
        public override OperateResult<byte[]> Read( string address, ushort length )
        {
            // Only the first command's reply is used and returned; BuildReadCommand always
            // produces exactly one command.
            OperateResult<List<byte[]>> command = BuildReadCommand(address, length, false);
            if (!command.IsSuccess) return OperateResult.CreateFailedResult<byte[]>(command);

            foreach (var cmd in command.Content)
            {
                OperateResult<byte[]> read = ReadFromCoreServer(cmd);
                if (!read.IsSuccess) return read;

                // 数据有效性分析
                if (read.Content.Length > 22)
                    return OperateResult.CreateSuccessResult(read.Content.RemoveBegin(22));
                else
                    return new OperateResult<byte[]>("Received data length is too short");
            }
            return new OperateResult<byte[]>("No command was sent");
        }

        /// <summary>
        /// Read the bool type data of the plc, such as X0, Y10, M20, S100, please refer to the readme file for the rules<br />
        /// 读取PLC的bool类型的数据，地址例如：X0,Y10,M20,S100，具体的地址范围需要根据PLC型号分析
        /// </summary>
        /// <param name="address">Address, such as X0, Y10, M20, S100, the specific address range needs to be analyzed according to the PLC model</param>
        /// <param name="length">Read length</param>
        /// <returns>Whether the results are successfully read</returns>
        [LanneliaMqttApi("ReadBoolArray", "")]
        public override OperateResult<bool[]> ReadBool( string address, ushort length )
        {
            OperateResult<List<byte[]>> command = BuildReadCommand(address, length, true);
            if (!command.IsSuccess) return OperateResult.CreateFailedResult<bool[]>(command);

            foreach (var cmd in command.Content)
            {
                OperateResult<byte[]> read = ReadFromCoreServer(cmd);
                if (!read.IsSuccess) return OperateResult.CreateFailedResult<bool[]>(read);

                // 数据有效性分析
                if (read.Content.Length > 22)
                    return OperateResult.CreateSuccessResult(read.Content.RemoveBegin(22).ToBoolArray(length));
                else
                    return new OperateResult<bool[]>("Received data length is too short");
            }

            return new OperateResult<bool[]>("No command was sent");
        }


        /// <summary>
        /// Write to the PLC byte data, the address format with W, D<br />
        /// 向PLC写入byte数据，地址格式为W,D
        /// </summary>
        /// <param name="address">Address, such as W10, W100, D200</param>
        /// <param name="value">Byte data to be written</param>
        /// <returns>Whether the results are successfully written</returns>
        [LanneliaMqttApi("WriteByteArray", "")]
        public override OperateResult Write( string address, byte[] value )
        {
            OperateResult<List<byte[]>> command = BuildWriteCommand(address, value);
            if (!command.IsSuccess) return OperateResult.CreateFailedResult<byte[]>(command);

            // Commands are sent in order and the loop stops at the first failure, so commands that
            // already succeeded are not undone.
            foreach (var cmd in command.Content)
            {
                OperateResult<byte[]> read = ReadFromCoreServer(cmd);
                if (!read.IsSuccess) return read;
            }
            return OperateResult.CreateSuccessResult();
        }


        /// <summary>
        /// Write Bool data to the PLC, address X1, Y0, M0, S0, D300.0, D200.8, W210.9.<br />
        /// 向PLC写入Bool数组，地址为X1,Y0,M0,S0，D300.0，D200.8，W210.9
        /// </summary>
        /// <param name="address">Address, such as X1, Y0, M0, S0, D300.0, D200.8, W210.9</param>
        /// <param name="value">Array of Boolean</param>
        /// <returns>Whether the results are successfully written</returns>
        [LanneliaMqttApi("WriteBoolArray", "")]
        public override OperateResult Write( string address, bool[] value )
        {
            OperateResult<List<byte[]>> command = BuildWriteCommand(address, value);
            if (!command.IsSuccess) return OperateResult.CreateFailedResult<byte[]>(command);

            foreach (var cmd in command.Content)
            {
                OperateResult<byte[]> read = ReadFromCoreServer(cmd);
                if (!read.IsSuccess) return read;
            }
            return OperateResult.CreateSuccessResult();
        }

        /// <inheritdoc cref="Read(string, ushort)"/>
        public override async Task<OperateResult<byte[]>> ReadAsync( string address, ushort length )
        {
            OperateResult<List<byte[]>> command = BuildReadCommand(address, length, false);
            if (!command.IsSuccess) return OperateResult.CreateFailedResult<byte[]>(command);

            foreach (var cmd in command.Content)
            {
                OperateResult<byte[]> read = await ReadFromCoreServerAsync(cmd);
                if (!read.IsSuccess) return read;

                // 数据有效性分析
                if (read.Content.Length > 22)
                    return OperateResult.CreateSuccessResult(read.Content.RemoveBegin(22));
                else
                    return new OperateResult<byte[]>("Received data length is too short");
            }
            return new OperateResult<byte[]>("No command was sent");
        }

        /// <inheritdoc cref="ReadBool(string, ushort)"/>
        public override async Task<OperateResult<bool[]>> ReadBoolAsync( string address, ushort length )
        {
            OperateResult<List<byte[]>> command = BuildReadCommand(address, length, true);
            if (!command.IsSuccess) return OperateResult.CreateFailedResult<bool[]>(command);

            foreach (var cmd in command.Content)
            {
                OperateResult<byte[]> read = await ReadFromCoreServerAsync(cmd);
                if (!read.IsSuccess) return OperateResult.CreateFailedResult<bool[]>(read);

                // 数据有效性分析
                if (read.Content.Length > 22)
                    return OperateResult.CreateSuccessResult(read.Content.RemoveBegin(22).ToBoolArray(length));
                else
                    return new OperateResult<bool[]>("Received data length is too short");
            }

            return new OperateResult<bool[]>("No command was sent");
        }

        /// <inheritdoc cref="Write(string, byte[])"/>
        public override async Task<OperateResult> WriteAsync( string address, byte[] value )
        {
            OperateResult<List<byte[]>> command = BuildWriteCommand(address, value);
            if (!command.IsSuccess) return OperateResult.CreateFailedResult<byte[]>(command);

            foreach (var cmd in command.Content)
            {
                OperateResult<byte[]> read = await ReadFromCoreServerAsync(cmd);
                if (!read.IsSuccess) return read;
            }
            return OperateResult.CreateSuccessResult();
        }

        /// <inheritdoc cref="Write(string, bool[])"/>
        public override async Task<OperateResult> WriteAsync( string address, bool[] value )
        {
            OperateResult<List<byte[]>> command = BuildWriteCommand(address, value);
            if (!command.IsSuccess) return OperateResult.CreateFailedResult<byte[]>(command);

            foreach (var cmd in command.Content)
            {
                OperateResult<byte[]> read = await ReadFromCoreServerAsync(cmd);
                if (!read.IsSuccess) return read;
            }
            return OperateResult.CreateSuccessResult();
        }

        #endregion

        #region Commad Build

        /// <summary>
        /// Build the command of PLC data read<br />
        /// 生成PLC的数据读取的指令
        /// </summary>
        /// <param name="address">Start address, such as: W100</param>
        /// <param name="length">Read length</param>
        /// <param name="isBit">Is it a continuous reading of the bool type?</param>
        /// <returns>Result containing the list of commands to send</returns>
        public OperateResult<List<byte[]>> BuildReadCommand( string address, ushort length, bool isBit )
        {
            List<byte[]> lines = new List<byte[]>();
            // The 22-byte read header has the request length 0x16 = 22 in bytes 0-1 and the
            // function byte 0x01 at offset 8. Bytes 14-17 take the address, and the bit count is
            // little-endian in bytes 18-20.
            byte[] cmd = "16 00 01 03 01 00 00 00 01 00 01 00 00 00 40 00 60 00 10 00 00 00"
                .ToHexBytes();

            OperateResult<byte[]> addressResult = AnalysisAddressBytes(address);
            if (!addressResult.IsSuccess) return OperateResult.CreateFailedResult<List<byte[]>>(addressResult);

            // Copying the address over the default bytes 14-17 sets both the start index and the
            // area code.
            addressResult.Content.CopyTo(cmd, 14);
            if (isBit)
            {
                // Bit reads send the bit count as given, using only its two low bytes, so at most
                // 65535 bits.
                cmd[18] = BitConverter.GetBytes(length)[0];
                cmd[19] = BitConverter.GetBytes(length)[1];
            }
            else
            {
                // Word reads are counted in bits: 100 words become 1600 = 0x000640, stored as 40
                // 06 00 in bytes 18-20.
                cmd[18] = BitConverter.GetBytes(length * 16)[0];
                cmd[19] = BitConverter.GetBytes(length * 16)[1];
                cmd[20] = BitConverter.GetBytes(length * 16)[2];
            }
            lines.Add(cmd);
            return OperateResult.CreateSuccessResult(lines);
        }

        /// <summary>
        /// Generate a command byte to write to a byte array.<br />
        /// 生成写入字按成批的指令，需要按照字节为单位
        /// </summary>
        /// <returns>Result containing the list of commands to send</returns>
        public OperateResult<List<byte[]>> BuildWriteCommand( string address, byte[] value )
        {
            List<byte[]> lines = new List<byte[]>();
            // The frame is the 22-byte header followed by the raw value bytes.
            byte[] cmd = new byte[22 + value.Length];
            ("16 00 01 03 01 00 00 00 02 00 01 00 00 00 20 00 60 00 10 00 00 00").ToHexBytes().CopyTo(cmd, 0);

            OperateResult<byte[]> addressResult = AnalysisAddressBytes(address);
            if (!addressResult.IsSuccess) return OperateResult.CreateFailedResult<List<byte[]>>(addressResult);

            addressResult.Content.CopyTo(cmd, 14);
            value.CopyTo(cmd, 22);

            // The total frame length, header included, goes in bytes 0-1, so payloads must stay
            // below 65536 - 22 bytes. Example: 4 value bytes give 26 = 0x1A.
            cmd[0] = BitConverter.GetBytes(cmd.Length)[0];
            cmd[1] = BitConverter.GetBytes(cmd.Length)[1];
            // The quantity is counted in bits, eight per value byte, so 4 bytes send 32.
            cmd[18] = BitConverter.GetBytes(value.Length * 8)[0];
            cmd[19] = BitConverter.GetBytes(value.Length * 8)[1];
            cmd[20] = BitConverter.GetBytes(value.Length * 8)[2];
            lines.Add(cmd);
            return OperateResult.CreateSuccessResult(lines);
        }

        /// <summary>
        /// Generate a command to write a batch of coil instructions<br />
        /// 生成写入线圈的成批指令
        /// </summary>
        /// <returns>Result containing the list of commands to send</returns>
        public OperateResult<List<byte[]>> BuildWriteCommand( string address, bool[] value )
        {
            // The bools are packed eight per byte, so 10 bools take 2 bytes while the bit count
            // field stays 10.
            byte[] buffer = value.ToByteArray( );
            List<byte[]> lines = new List<byte[]>();
            byte[] cmd = new byte[22 + buffer.Length];
            ("16 00 01 03 01 00 00 00 02 00 01 00 00 00 20 00 60 00 10 00 00 00")
                .ToHexBytes().CopyTo(cmd, 0);

            OperateResult<byte[]> addressResult = AnalysisAddressBytes(address);
            if (!addressResult.IsSuccess) return OperateResult.CreateFailedResult<List<byte[]>>(addressResult);

            addressResult.Content.CopyTo(cmd, 14);
            buffer.CopyTo(cmd, 22);

            cmd[0] = BitConverter.GetBytes(cmd.Length)[0];
            cmd[1] = BitConverter.GetBytes(cmd.Length)[1];
            // The coil count is the exact number of bools, not the padded byte count times eight.
            cmd[18] = BitConverter.GetBytes(value.Length)[0];
            cmd[19] = BitConverter.GetBytes(value.Length)[1];
            cmd[20] = BitConverter.GetBytes(value.Length)[2];
            lines.Add(cmd);
            return OperateResult.CreateSuccessResult(lines);
        }

        #endregion

        #region Static Analysis Method

        /// <summary>
        /// Parse the PLC address and return byte data<br />
        /// 解析PLC的地址，将地址转換成字节，如果PLC的地址格式不正确，将会返回失败
        /// </summary>
        /// <param name="address">Address, such as W100, D200, Y10</param>
        /// <returns>Results to resolve</returns>
        public static OperateResult<byte[]> AnalysisAddressBytes( string address )
        {
            try
            {
                // The result is a 4-byte little-endian address: the bit index sits in the low 20
                // bits, and the area code sits in the high nibble of byte 2.
                byte[] buffer = new byte[4];
                byte ioType = 0;
                int startIndex = 0;

                // StartsWithAndNumber requires a digit after the prefix. The UB and UW checks must
                // come before the plain U check, or U would capture them.
                if (address.StartsWithAndNumber("W"))
                    ioType = 0x60;                    // 存储器 W 区域
                else if (address.StartsWithAndNumber("D"))
                    ioType = 0x40;                    // 存储器 D 区域
                else if (address.StartsWithAndNumber( "R"))
                    ioType = 0x50;                    // R 区域
                else if (address.StartsWithAndNumber("X"))
                {
                    ioType = 0x00;                    // 输入
                    // X and Y numbers are octal, so X10 is bit 8; Y shares the X area code with
                    // 0x80000 added.
                    startIndex = Convert.ToInt32( address.Substring(1), 8);
                }
                else if (address.StartsWithAndNumber("Y"))
                {
                    ioType = 0x00;                    // 输出
                    // 0x80000 sets bit 19, which lands in byte 2's low nibble and survives the
                    // area mask.
                    startIndex = Convert.ToInt32(address.Substring(1), 8) + 0x80000;
                }
                else if (address.StartsWithAndNumber("M"))
                {
                    ioType = 0x10;                    // 中间继电器
                    startIndex = Convert.ToInt32(address.Substring(1));
                }
                else if (address.StartsWithAndNumber("S"))
                {
                    ioType = 0x10;                    // 特殊继电器
                    // S shares the M area code and is separated from it by the 0x80000 offset.
                    startIndex = Convert.ToInt32(address.Substring(1)) + 0x80000;
                }
                else if (address.StartsWithAndNumber("B"))
                {
                    ioType = 0x20; // 链接继电器
                    startIndex = Convert.ToInt32( address.Substring(1));
                }
                else if (address.StartsWithNoCase("UB") || address.StartsWithNoCase("UW"))
                {
                    ioType = 0xF0; // 内部资源
                    // U addresses are hexadecimal, and all four bytes are stored as is with no
                    // area nibble.
                    startIndex = Convert.ToInt32( address.Substring(2), 16);
                }
                else if (address.StartsWithNoCase("U"))
                {
                    ioType = 0xF0; // 内部资源
                    startIndex = Convert.ToInt32( address.Substring(1), 16);
                }
                else
                {
                    return new OperateResult<byte[]>("Only support W type address");
                }

                // Dropping one character leaves the number for single-letter areas; only W, D and
                // R use this trimmed text below.
                address = address.Substring( 1 );
                if ( (ioType == 0xF0) )
                {
                    BitConverter.GetBytes(startIndex).CopyTo(buffer, 0);
                }
                else
                {
                    if (ioType >= 0x40)                         // W, D, R
                    {
                        string[] wordAndBit = address.SplitDot( );
                        // For W, D and R the word number is multiplied by 16 to give a bit index,
                        // plus an optional bit after the dot. Example: D200.8 gives 3208.
                        // ushort.Parse limits the word number to 65535.
                        startIndex       = ushort.Parse( wordAndBit[0] ) * 16;
                        if (wordAndBit.Length > 1) startIndex += LanneliaHelper.CalculateBitStartIndex( wordAndBit[1] );
                    }

                    buffer[0] = BitConverter.GetBytes(startIndex)[0];
                    buffer[1] = BitConverter.GetBytes(startIndex)[1];
                    buffer[2] = BitConverter.GetBytes(startIndex)[2];
                    // Only the low nibble of byte 2 is kept, so bit indexes of 2^20 or more lose
                    // their upper bits.
                    buffer[2] = (byte)((buffer[2] & 0x0F) | ioType);
                }

                return OperateResult.CreateSuccessResult(buffer);
            }
            catch (Exception ex)
            {
                return new OperateResult<byte[]>("Address analysis failed: " + ex.Message);
            }
        }

        #endregion

        /// <summary>
        /// Returns a string representation of the current object.
        /// 返回表示当前对象的字符串
        /// </summary>
        /// <returns>String value of the class object</returns>
        public override string ToString()
        {
            return $"InovanceEasyNet[{IpAddress}:{Port}]";
        }
    }
}
