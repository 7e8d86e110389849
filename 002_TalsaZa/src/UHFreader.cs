/*
 * Drives a reader module over a serial port or a TCP socket with a binary request/reply protocol.
 * Each command method builds a request that opens with 0xAA 0x55, holds a length byte, a command
 * byte and parameters, and closes with an XOR checksum of all bytes from index 2 plus a 0x0D
 * terminator, then sends it through DataSend. FrameReceive turns incoming bytes into checked
 * frames that start with 0xBB 0xDD and queues them, timestamped, in Frame_buffer. The command then
 * polls that shared queue for a frame whose byte 3 echoes its command, copies byte 4 into
 * StatusCode and removes the frame it used. ComConnect or NetConnect must succeed first.
 */
using System;
using System.IO.Ports;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;

namespace TalsaZa{

    /// <summary>
    /// Holds one link at a time and the two receive queues that every command shares. Each command
    /// blocks the calling thread, either busy-waiting in Delay or sleeping, until its reply arrives
    /// or its round budget runs out, so calls are meant to be made one after another rather than
    /// overlapped.
    /// </summary>
    public class UHFreader{
        //SerialPort
        public SerialPort COM = new SerialPort();

        //Socket
        public Socket ClientSocket = null;

        /// <summary>
        /// Every command method checks this flag before sending, and Disconnect resets it. DataSend
        /// and FrameReceive choose the transport from it, so a value other than 0, 1 or 2 makes
        /// both of them do nothing.
        /// </summary>
        public int Connect_Lable = 0;//1:Serial 2:Net

        /// <summary>
        /// Result code of the last command. The command methods set it to 0xFF on entry and
        /// overwrite it with byte 4 of the reply frame they match, so 0xFF after a call means no
        /// matching reply was seen or an argument was rejected before sending; StatusCodeTranslate
        /// turns it into text.
        /// </summary>
        public byte StatusCode = 0;

        /// <summary>
        /// Raw bytes read from the link but not yet cut into frames. FrameReceive keeps it at or
        /// under 4096 bytes by reading no more than the free space, and removes bytes from the
        /// front as frames are taken or garbage is skipped.
        /// </summary>
        private List<byte> Receive_buffer = new List<byte>(4096);

        /// <summary>
        /// Checked reply frames waiting to be claimed, oldest first. FrameReceive appends up to
        /// 4096 entries, commands remove the frames they match, FrameTimeOutClear drops those older
        /// than its limit and TagInventoryStop clears the whole list, so a frame no command claims
        /// stays until one of these removes it.
        /// </summary>
        private List<FrameMessage> Frame_buffer = new List<FrameMessage>(4096);

        /// <summary>
        /// Opens the serial port at 115200 baud, 8 data bits, one stop bit and no parity. It
        /// returns false without touching the port when a link of either kind is already open.
        /// SerialPort.Open throws when the port cannot be opened, so a missing or busy port shows
        /// up as an exception rather than a false result.
        /// </summary>
        public bool ComConnect(string portName) {
            if (Connect_Lable != 0) return false;
            if (COM.IsOpen) return false;
            COM.PortName = portName;
            COM.BaudRate = 115200;
            COM.DataBits = 8;
            COM.StopBits = StopBits.One;
            COM.Parity = Parity.None;
            COM.Open();
            if (COM.IsOpen)
            {
                Connect_Lable = 1;
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Starts an asynchronous TCP connect and polls for up to about 2000 Delay(1) steps.
        /// Returns false if the socket is not connected by then, and closes the socket with its
        /// pending connect attempt.
        /// </summary>
        public bool NetConnect(string IP, int Port)
        {
            int TimeOut;//Connect Limit 2000ms
            if (Connect_Lable != 0) return false;
            // A null socket, or one left unconnected by an earlier attempt, is replaced by a fresh
            // one; a socket that is still connected makes the call return false instead of opening
            // a second connection.
            if (ClientSocket == null)
            {
                // IPAddress.Parse throws FormatException for text that is not an address, before
                // any socket is created. The socket is always created for the InterNetwork family.
                IPAddress ip = IPAddress.Parse(IP);
                ClientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                IPEndPoint point = new IPEndPoint(ip, Port);
                // No callback is given, so the outcome is learned only by the polling loop below,
                // which watches Connected.
                ClientSocket.BeginConnect(point,null,null);
            }
            else
            {
                if(ClientSocket.Connected == false)
                {
                    IPAddress ip = IPAddress.Parse(IP);
                    // The old unconnected socket is closed before the replacement is created so
                    // its handle is released first.
                    ClientSocket.Close();
                    ClientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    IPEndPoint point = new IPEndPoint(ip, Port);
                    ClientSocket.BeginConnect(point, null,null);
                }
                else return false;
            }
            // Delay busy-waits until at least one millisecond has passed, so 2000 rounds take at
            // least about two seconds, longer if the thread is descheduled.
            TimeOut = 2000;
            while (TimeOut > 0) {
                Delay(1);
                TimeOut--;
                if(ClientSocket.Connected == true)
                {
                    Connect_Lable = 2;
                    return true;
                }
            }
            ClientSocket.Close();
            return false;
        }

        /// <summary>
        /// Closes whichever link Connect_Lable names. For serial, a port that is no longer open
        /// returns false and leaves Connect_Lable at 1, so later commands still take the serial
        /// path and DataSend skips writing. Neither queue is cleared, so bytes and frames from the
        /// old link remain in Receive_buffer and Frame_buffer until they are parsed, claimed or
        /// aged out.
        /// </summary>
        public bool Disconnect()
        {
            if (Connect_Lable == 1)
            {
                if (COM.IsOpen)
                {
                    COM.Close();
                    Connect_Lable = 0;
                    return true;
                }
                else return false;
            }
            if (Connect_Lable == 2)
            {
                // A socket the peer has already dropped reports Connected false; it is closed and
                // the flag reset all the same, and the call returns false.
                bool connected = ClientSocket.Connected;
                ClientSocket.Close();
                Connect_Lable = 0;
                return connected;
            }
            // Reached only when no link was open or the flag held a value other than 1 or 2; the
            // flag is reset and false returned.
            Connect_Lable = 0;
            return false;
        }

        /**************************************************************/
        /* COMMAND_GetReaderMessage					0x70              */
        /* COMMAND_GetReaderModuleSerialNumber		0x91			  */
        /* 读取读写器信息 */
        public ReaderMessage getReaderMessage()
        {
            // Two queries run in turn, reader information (0x70) then serial number (0x91), each
            // with its own wait. A timeout on the first does not stop the second, so the returned
            // object can be filled only in part; StatusCode ends with the status of the last reply
            // seen.
            StatusCode = 0xFF;
            ReaderMessage RM = new ReaderMessage();
            // APIversion is set before the link check, so even the result returned with no link
            // carries it, with every other field at its default.
            RM.APIversion = "V1.1";
            if (Connect_Lable == 0) return RM;
            // A request with no parameters is six bytes: header, length 0, command, checksum,
            // terminator. The checksum equals the command byte because the XOR covers only indices
            // 2 and 3: 0x00 ^ 0x70 = 0x70.
            byte[] buff = new byte[6];
            buff[0] = 0xAA;
            buff[1] = 0x55;
            buff[2] = 0x00;
            buff[3] = 0x70;
            buff[4] = 0x70;
            buff[5] = 0x0D;
            DataSend(buff, 0, buff.Length);
            // Frames older than 5000 ms are purged right after sending, so a reply left over from
            // more than five seconds ago cannot be taken as this call's answer; newer leftovers
            // with the same command byte are still candidates.
            FrameTimeOutClear(5000);
            // The 10 ms pause gives the reply time to arrive before polling starts; the loop then
            // allows 100 more rounds of Delay(1), so the whole wait is at least about 110 ms.
            Delay(10);
            int rounds = 100;
            while (rounds-- > 0)
            {
                // FrameReceive returns how many frames it parsed during this call, so the queue is
                // searched only when new frames arrived; a matching frame already queued before
                // the loop is looked at only once some other frame comes in.
                if (FrameReceive() > 0)
                {
                    for (int i = 0; i < Frame_buffer.Count; i++)
                    {
                        // Data[3] of a reply echoes the request's command byte and Data[4] is its
                        // status, 0 meaning success. A reply with a nonzero status is recorded in
                        // StatusCode but left in the queue, so the loop keeps waiting and meets
                        // the same frame again each time new frames arrive.
                        if (Frame_buffer[i].Data[3] == 0x70)
                        {
                            StatusCode = Frame_buffer[i].Data[4];
                            if (Frame_buffer[i].Data[4] == 0)
                            {
                                // Data[5] selects one of three fixed module name strings; any
                                // other value leaves ModuleName unset while the versions are still
                                // filled.
                                if (Frame_buffer[i].Data[5] == 0x01) RM.ModuleName = "RFly-M1";
                                if (Frame_buffer[i].Data[5] == 0x02) RM.ModuleName = "RFly-M2";
                                if (Frame_buffer[i].Data[5] == 0x04) RM.ModuleName = "RFly-M4";
                                // Bytes 6 to 8 and 9 to 11 are joined as dotted decimals without
                                // padding, so bytes 1, 0, 12 give "1.0.12".
                                RM.HardwareVersion = Frame_buffer[i].Data[6].ToString() + "." + Frame_buffer[i].Data[7].ToString() + "." + Frame_buffer[i].Data[8].ToString();
                                RM.FirmwareVersion = Frame_buffer[i].Data[9].ToString() + "." + Frame_buffer[i].Data[10].ToString() + "." + Frame_buffer[i].Data[11].ToString();
                                // The frame is removed only after all its fields are copied; index
                                // i is not used again because both loops end right after.
                                Frame_buffer.RemoveAt(i);
                                // Setting rounds to 0 together with break leaves both the for loop and
                                // the while loop.
                                rounds = 0;
                                break;
                            }
                        }
                    }
                }
                Delay(1);
            }

            Delay(10);
            // The same six-byte buffer is refilled for the 0x91 request; its checksum again equals
            // the command byte, 0x91.
            buff[0] = 0xAA; buff[1] = 0x55;
            buff[2] = 0x00;
            buff[3] = 0x91;
            buff[4] = 0x91;
            buff[5] = 0x0D;
            DataSend(buff, 0, buff.Length);
            FrameTimeOutClear(5000);
            Delay(10);
            rounds = 100;
            while (rounds-- > 0)
            {
                if (FrameReceive() > 0)
                {
                    for (int i = 0; i < Frame_buffer.Count; i++)
                    {
                        if (Frame_buffer[i].Data[3] == 0x91)
                        {
                            StatusCode = Frame_buffer[i].Data[4];
                            if (Frame_buffer[i].Data[4] == 0)
                            {
                                // The payload between the status byte and the checksum is Data[2]
                                // bytes long and starts at Data[5]; this loop reads Data[2] - 1 of
                                // them, every payload byte except the last.
                                for (int j = Frame_buffer[i].Data[2] - 1, jj = 0; jj < j; jj++)
                                {
                                    // Appending a byte to a string uses its decimal form with no
                                    // separator, so bytes 0x01 and 0x17 produce "123".
                                    RM.ModuleSN += Frame_buffer[i].Data[5 + jj];
                                }
                                // Believable only when the 0x70 reply above was read as well.
                                RM.IsBelievable = RM.HardwareVersion != null;
                                Frame_buffer.RemoveAt(i);
                                rounds = 0;
                                break;
                            }
                        }
                    }
                }
                Delay(1);
            }
            return RM;
        }

        /**************************************************************/
        /* COMMAND_SetAntennaPortState					0x41          */
        /* 设置天线端口 */
        public bool SetAntenna_SingleOpration(byte AntChannel)
        {
            StatusCode = 0xFF;
            // Channels outside 1 to 4 are rejected before the link is checked and nothing is sent,
            // so StatusCode stays 0xFF for a bad argument just as for a missing link.
            if ((AntChannel <= 0) | (AntChannel > 4)) return false;
            if (Connect_Lable == 0) return false;
            // Eight bytes: header, length 2, command 0x41, mode byte 0x01, channel, checksum,
            // terminator. For channel 3 the checksum is 0x02 ^ 0x41 ^ 0x01 ^ 0x03 = 0x41.
            byte[] buff = new byte[8];//单天线工作模式
            buff[0] = 0xAA; buff[1] = 0x55;
            buff[2] = 0x02;
            buff[3] = 0x41;
            buff[4] = 0x01;
            buff[5] = AntChannel;
            buff[6] = 0x00;
            // The XOR covers indices 2 up to the checksum slot, which is why that slot is zeroed
            // first: the slot itself must not feed into its own value.
            for (int i = 2; i < buff.Length - 2; i++) buff[6] ^= buff[i];
            buff[7] = 0x0D;
            DataSend(buff, 0, buff.Length);
            FrameTimeOutClear(5000);
            Delay(10);
            int rounds = 100;
            while (rounds-- > 0)
            {
                if (FrameReceive() > 0)
                {
                    for (int i = 0; i < Frame_buffer.Count; i++)
                    {
                        if (Frame_buffer[i].Data[3] == 0x41)
                        {
                            // Any 0x41 reply ends the wait: status 0 removes it and returns true,
                            // any other status removes it and returns false with that status kept
                            // in StatusCode.
                            StatusCode = Frame_buffer[i].Data[4];
                            if (Frame_buffer[i].Data[4] == 0)
                            {
                                Frame_buffer.RemoveAt(i);
                                return true;
                            }
                            else
                            {
                                Frame_buffer.RemoveAt(i);
                                return false;
                            }
                        }
                    }
                }
                Delay(1);
            }
            // Reaching here means no 0x41 reply was parsed during the 100 rounds, so StatusCode is
            // still 0xFF.
            return false;
        }

        /* COMMAND_SetAntennaPortState					0x41          */
        /* 设置天线端口 */
        public bool SetAntenna_MultOpration(byte[] AntChannel)
        {
            StatusCode = 0xFF;
            int Len = AntChannel.Length;
            // The list must hold 1 to 32 channels, each 1 to 4; order and duplicates are passed
            // through unchanged.
            if ((Len == 0) | (Len > 32)) return false;
            for (int i = 0; i < Len; i++)
            {
                if ((AntChannel[i] <= 0) | (AntChannel[i] > 4)) return false;
            }
            if (Connect_Lable == 0) return false;
            // The frame is Len + 7 bytes and its length byte counts the mode byte plus the
            // channels, so {1, 2} is sent as AA 55 03 41 02 01 02 43 0D, the checksum being 0x03 ^
            // 0x41 ^ 0x02 ^ 0x01 ^ 0x02 = 0x43.
            int buffLength = Len + 7;
            byte[] buff = new byte[buffLength];//多天线工作模式
            buff[0] = 0xAA; buff[1] = 0x55;
            buff[2] = (byte)(Len + 1);
            buff[3] = 0x41;
            buff[4] = 0x02;
            for (int i = 0; i < Len; i++) buff[i + 5] = AntChannel[i];
            int checksumIndex = buffLength - 2; buff[checksumIndex] = 0x00;
            for (int i = 2; i < checksumIndex; i++) buff[checksumIndex] ^= buff[i];
            buff[buffLength - 1] = 0x0D;
            DataSend(buff, 0, buff.Length);
            FrameTimeOutClear(5000);
            // This method waits with Thread.Sleep instead of Delay, so it yields the thread; a
            // Sleep(1) can last longer than a millisecond, which stretches the 100-round wait.
            System.Threading.Thread.Sleep(10);
            int rounds = 100;
            while (rounds-- > 0)
            {
                if (FrameReceive() > 0)
                {
                    for (int i = 0; i < Frame_buffer.Count; i++)
                    {
                        if (Frame_buffer[i].Data[3] == 0x41)
                        {
                            StatusCode = Frame_buffer[i].Data[4];
                            if (Frame_buffer[i].Data[4] == 0)
                            {
                                Frame_buffer.RemoveAt(i);
                                return true;
                            }
                            else
                            {
                                Frame_buffer.RemoveAt(i);
                                return false;
                            }
                        }
                    }
                }
                System.Threading.Thread.Sleep(1);
            }
            return false;
        }

        /* COMMAND_GetAntennaPortState					0x71          */
        /* 查询天线端口 */
        public byte GetAntenna_SingleOpration()
        {
            StatusCode = 0xFF;
            if (Connect_Lable == 0) return 0;
            // The request carries mode byte 0x01 as its only parameter; its checksum is 0x01 ^
            // 0x71 ^ 0x01 = 0x71.
            byte[] buff = new byte[7];
            buff[0] = 0xAA; buff[1] = 0x55;
            buff[2] = 0x01;
            buff[3] = 0x71;
            buff[4] = 0x01;
            buff[5] = 0x71;
            buff[6] = 0x0D;
            DataSend(buff, 0, buff.Length);
            FrameTimeOutClear(5000);
            System.Threading.Thread.Sleep(10);
            int rounds = 100;
            while (rounds-- > 0)
            {
                if (FrameReceive() > 0)
                {
                    for (int i = 0; i < Frame_buffer.Count; i++)
                    {
                        if (Frame_buffer[i].Data[3] == 0x71)
                        {
                            StatusCode = Frame_buffer[i].Data[4];
                            if (Frame_buffer[i].Data[4] == 0)
                            {
                                // Only a successful reply whose mode byte Data[5] is 0x01 is
                                // taken, and Data[6] holds the channel. A reply in another mode or
                                // with a nonzero status stays queued and the wait runs to its end,
                                // returning 0, a value outside the valid channels 1 to 4 that also
                                // stands for no link.
                                if (Frame_buffer[i].Data[5] == 0x01)
                                {
                                    byte antenna = Frame_buffer[i].Data[6];
                                    Frame_buffer.RemoveAt(i);
                                    return antenna;
                                }
                            }
                        }
                    }
                }
                System.Threading.Thread.Sleep(1);
            }
            return 0;
        }
        /* COMMAND_GetAntennaPortState					0x71          */
        /* 查询天线端口 */
        public byte[] GetAntenna_MultOpration()
        {
            StatusCode = 0xFF;
            if (Connect_Lable == 0) return new byte[0];
            byte[] buff = new byte[7];
            buff[0] = 0xAA; buff[1] = 0x55;//多天线工作模式
            buff[2] = 0x01;
            buff[3] = 0x71;
            // Mode byte 0x02 asks for the channel list; the checksum is 0x01 ^ 0x71 ^ 0x02 = 0x72.
            buff[4] = 0x02;
            buff[5] = 0x72;
            buff[6] = 0x0D;
            DataSend(buff, 0, buff.Length);
            FrameTimeOutClear(5000);
            System.Threading.Thread.Sleep(10);
            int rounds = 100;
            while (rounds-- > 0)
            {
                if (FrameReceive() > 0)
                {
                    for (int i = 0; i < Frame_buffer.Count; i++)
                    {
                        if (Frame_buffer[i].Data[3] == 0x71)
                        {
                            StatusCode = Frame_buffer[i].Data[4];
                            if (Frame_buffer[i].Data[4] == 0)
                            {
                                // Data[2] counts the mode byte plus the channels, so the channel
                                // count is Data[2] - 1 and the channels start at Data[6]; Data[2]
                                // = 3 yields two channels taken from Data[6] and Data[7]. The test
                                // on Data[2] keeps that count from going negative.
                                if ((Frame_buffer[i].Data[5] == 0x02) && (Frame_buffer[i].Data[2] >= 1))
                                {
                                    int Len = Frame_buffer[i].Data[2] - 1;
                                    byte[] antennas = new byte[Len];
                                    for (int j = 0; j < Len; j++)
                                    {
                                        antennas[j] = Frame_buffer[i].Data[j + 6];
                                    }
                                    Frame_buffer.RemoveAt(i);
                                    return antennas;
                                }
                            }
                        }
                    }
                }
                System.Threading.Thread.Sleep(1);
            }
            // An empty array, never null, stands for no link, a failed status or a timeout;
            // StatusCode tells those apart.
            return new byte[0];
        }

        /* COMMAND_SetOutputPower						0x42          */
        /* 设置测试功率 */
        public bool SetPower(float[] Power)
        {
            StatusCode = 0xFF;
            if (Connect_Lable == 0) return false;
            // Exactly eight values are needed, taken in pairs per antenna, read value then write
            // value for antennas 1 to 4, the order the two overloads below build.
            if (Power.Length != 8) return false;
            for(int i = 0; i < 8; i++)
            {
                // Values are clamped in place to the range 5 to 33, so the caller's array is
                // changed as well as the frame.
                if (Power[i] < 5) Power[i] = 5;
                if (Power[i] > 33) Power[i] = (float)33.0;
            }
            // The 26-byte frame has length 0x14 (20): four groups of five bytes, each an antenna
            // number 1 to 4 followed by two 16-bit values in hundredths.
            byte[] buff = new byte[26];
            buff[0] = 0xAA; buff[1] = 0x55;
            buff[2] = 0x14;
            buff[3] = 0x42;
            buff[4] = 0x01;
            // Each value is multiplied by 100 and truncated to UInt16, high byte first: 30.5
            // becomes 3050 = 0x0BEA, stored as 0x0B then 0xEA. The clamp keeps every product
            // between 500 and 3300, well inside 16 bits.
            UInt16 ui = (UInt16)(Power[0] * 100);
            buff[6] = (byte)(ui & 0xFF); ui >>= 8;
            buff[5] = (byte)(ui & 0xFF);
            ui = (UInt16)(Power[1] * 100);
            buff[8] = (byte)(ui & 0xFF); ui >>= 8;
            buff[7] = (byte)(ui & 0xFF);
            buff[9] = 0x02;
            ui = (UInt16)(Power[2] * 100);
            buff[11] = (byte)(ui & 0xFF); ui >>= 8;
            buff[10] = (byte)(ui & 0xFF);
            ui = (UInt16)(Power[3] * 100);
            buff[13] = (byte)(ui & 0xFF); ui >>= 8;
            buff[12] = (byte)(ui & 0xFF);
            buff[14] = 0x03;
            ui = (UInt16)(Power[4] * 100);
            buff[16] = (byte)(ui & 0xFF); ui >>= 8;
            buff[15] = (byte)(ui & 0xFF);
            ui = (UInt16)(Power[5] * 100);
            buff[18] = (byte)(ui & 0xFF); ui >>= 8;
            buff[17] = (byte)(ui & 0xFF);
            buff[19] = 0x04;
            ui = (UInt16)(Power[6] * 100);
            buff[21] = (byte)(ui & 0xFF); ui >>= 8;
            buff[20] = (byte)(ui & 0xFF);
            ui = (UInt16)(Power[7] * 100);
            buff[23] = (byte)(ui & 0xFF); ui >>= 8;
            buff[22] = (byte)(ui & 0xFF);
            buff[24] = 0x00;
            // The XOR runs over indices 2 to 23, every byte between the header and the checksum
            // slot at index 24.
            for (int i = 2; i < 24; i++) buff[24] ^= buff[i];
            buff[25] = 0x0D;
            DataSend(buff, 0, buff.Length);
            FrameTimeOutClear(5000);
            Delay(10);
            int rounds = 100;
            while (rounds-- > 0)
            {
                if (FrameReceive() > 0)
                {
                    for (int i = 0; i < Frame_buffer.Count; i++)
                    {
                        if (Frame_buffer[i].Data[3] == 0x42)
                        {
                            StatusCode = Frame_buffer[i].Data[4];
                            if (Frame_buffer[i].Data[4] == 0)
                            {
                                Frame_buffer.RemoveAt(i);
                                return true;
                            }
                            else
                            {
                                Frame_buffer.RemoveAt(i);
                                return false;
                            }
                        }
                    }
                }
                Delay(1);
            }
            return false;
        }

        /*设置相同的读写功率 */
        public bool SetPower(float ReadPower, float WritePower)
        {
            // Fills all four antennas with the same pair, alternating read and write values in the
            // order SetPower(float[]) expects.
            return SetPower(new float[] { ReadPower, WritePower, ReadPower, WritePower, ReadPower, WritePower, ReadPower, WritePower });
        }
        /* 设置相同的读功率*/
        public bool SetPower(float ReadPower)
        {
            // Uses ReadPower for both the read and the write slot of every antenna.
            return SetPower(new float[] { ReadPower, ReadPower, ReadPower, ReadPower, ReadPower, ReadPower, ReadPower, ReadPower });
        }

        /* COMMAND_GetOutputPower						0x72          */
        /* 查询测试功率 */
        public ReaderPower GetPower()
        {
            StatusCode = 0xFF;
            ReaderPower RP = new ReaderPower();
            if (Connect_Lable == 0) return RP;
            byte[] buff = new byte[6];
            buff[0] = 0xAA; buff[1] = 0x55;
            buff[2] = 0x00;
            buff[3] = 0x72;
            buff[4] = 0x72;
            buff[5] = 0x0D;
            DataSend(buff, 0, buff.Length);
            FrameTimeOutClear(5000);
            Delay(10);
            int rounds = 100;
            while (rounds-- > 0)
            {
                if (FrameReceive() > 0)
                {
                    for (int i = 0; i < Frame_buffer.Count; i++)
                    {
                        if (Frame_buffer[i].Data[3] == 0x72)
                        {
                            StatusCode = Frame_buffer[i].Data[4];
                            if (Frame_buffer[i].Data[4] == 0)
                            {
                                // The reply repeats the five-byte group layout of the request: the
                                // bytes at Data[5], Data[10], Data[15] and Data[20], the
                                // antenna-number positions, are skipped and the two big-endian
                                // words after each are read. Bytes 0x0B, 0xB8 give 3000
                                // hundredths, so 30.0.
                                int hundredths = Frame_buffer[i].Data[6] << 8;
                                hundredths += Frame_buffer[i].Data[7];
                                RP.Ant1_ReadPower = hundredths / 100f;
                                hundredths = Frame_buffer[i].Data[8] << 8;
                                hundredths += Frame_buffer[i].Data[9];
                                RP.Ant1_WritePower = hundredths / 100f;
                                hundredths = Frame_buffer[i].Data[11] << 8;
                                hundredths += Frame_buffer[i].Data[12];
                                RP.Ant2_ReadPower = hundredths / 100f;
                                hundredths = Frame_buffer[i].Data[13] << 8;
                                hundredths += Frame_buffer[i].Data[14];
                                RP.Ant2_WritePower = hundredths / 100f;
                                hundredths = Frame_buffer[i].Data[16] << 8;
                                hundredths += Frame_buffer[i].Data[17];
                                RP.Ant3_ReadPower = hundredths / 100f;
                                hundredths = Frame_buffer[i].Data[18] << 8;
                                hundredths += Frame_buffer[i].Data[19];
                                RP.Ant3_WritePower = hundredths / 100f;
                                hundredths = Frame_buffer[i].Data[21] << 8;
                                hundredths += Frame_buffer[i].Data[22];
                                RP.Ant4_ReadPower = hundredths / 100f;
                                hundredths = Frame_buffer[i].Data[23] << 8;
                                hundredths += Frame_buffer[i].Data[24];
                                RP.Ant4_WritePower = hundredths / 100f;
                                Frame_buffer.RemoveAt(i);
                                // Power holds the same eight values in SetPower's order: read then
                                // write for antennas 1 to 4.
                                RP.Power[0] = RP.Ant1_ReadPower;
                                RP.Power[1] = RP.Ant1_WritePower;
                                RP.Power[2] = RP.Ant2_ReadPower;
                                RP.Power[3] = RP.Ant2_WritePower;
                                RP.Power[4] = RP.Ant3_ReadPower;
                                RP.Power[5] = RP.Ant3_WritePower;
                                RP.Power[6] = RP.Ant4_ReadPower;
                                RP.Power[7] = RP.Ant4_WritePower;
                                // IsBelievable is set only on this success path; every other exit
                                // returns the object without setting it.
                                RP.IsBelievable = true;
                                return RP;
                            }
                        }
                    }
                }
                Delay(1);
            }
            // A timeout, or a reply with a nonzero status left in the queue, ends here with only
            // StatusCode telling the two apart.
            return RP;
        }

        /**************************************************************/
        /* 设置频率 */ /* COMMAND_SetCWFrequency					0x43 */
        public bool SetFrequency(float[] Frequency)
        {
            StatusCode = 0xFF;
            int Len = Frequency.Length;
            // One to 32 values are accepted, each from 840 to 960 inclusive; a single value out of
            // range rejects the whole list before anything is sent.
            if ((Len == 0) | (Len > 32)) return false;
            for (int i = 0; i < Len; i++)
            {
                if ((Frequency[i] < 840) | (Frequency[i] > 960)) return false;
            }
            if (Connect_Lable == 0) return false;
            // Each value takes three bytes, so the frame is Len * 3 + 6 bytes and the length byte
            // is Len * 3, at most 96.
            int buffLength = Len * 3 + 6;
            byte[] buff = new byte[buffLength];
            buff[0] = 0xAA; buff[1] = 0x55;
            buff[2] = (byte)(Len * 3); //后面数据长度
            buff[3] = 0x43;
            for (int i = 0; i < Len; i++)
            {
                // The value times 1000 is truncated to an int and written high byte first into
                // three bytes: 915.25 becomes 915250 = 0x0DF732, sent as 0x0D, 0xF7, 0x32. The
                // range check keeps it below 2^24, so no high bits are lost.
                int kHz = (int)(Frequency[i] * 1000);
                buff[i * 3 + 6] = (byte)(kHz & 0xFF); kHz >>= 8;
                buff[i * 3 + 5] = (byte)(kHz & 0xFF); kHz >>= 8;
                buff[i * 3 + 4] = (byte)(kHz & 0xFF);
            }
            int checksumIndex = buffLength - 2; buff[checksumIndex] = 0x00;
            for (int i = 2; i < checksumIndex; i++) buff[checksumIndex] ^= buff[i];
            buff[buffLength - 1] = 0x0D;
            DataSend(buff, 0, buff.Length);
            FrameTimeOutClear(5000);
            Delay(10);
            int rounds = 100;
            while (rounds-- > 0)
            {
                if (FrameReceive() > 0)
                {
                    for (int i = 0; i < Frame_buffer.Count; i++)
                    {
                        if (Frame_buffer[i].Data[3] == 0x43)
                        {
                            StatusCode = Frame_buffer[i].Data[4];
                            if (Frame_buffer[i].Data[4] == 0)
                            {
                                Frame_buffer.RemoveAt(i);
                                return true;
                            }
                            else
                            {
                                Frame_buffer.RemoveAt(i);
                                return false;
                            }
                        }
                    }
                }
                Delay(1);
            }
            return false;
        }
        /* COMMAND_GetCWFrequency					    0x73            */
        /* 查询频率 */
        public float[] GetFrequency()
        {
            StatusCode = 0xFF;
            if (Connect_Lable == 0) return new float[0];
            byte[] buff = new byte[6];
            buff[0] = 0xAA; buff[1] = 0x55;
            buff[2] = 0x00;
            buff[3] = 0x73;
            buff[4] = 0x73;
            buff[5] = 0x0D;
            DataSend(buff, 0, buff.Length);
            FrameTimeOutClear(5000);
            System.Threading.Thread.Sleep(10);
            int rounds = 100;
            while (rounds-- > 0)
            {
                if (FrameReceive() > 0)
                {
                    for (int i = 0; i < Frame_buffer.Count; i++)
                    {
                        if (Frame_buffer[i].Data[3] == 0x73)
                        {
                            StatusCode = Frame_buffer[i].Data[4];
                            if (Frame_buffer[i].Data[4] == 0)
                            {
                                // Each entry is three bytes, high byte first, from Data[5], so the
                                // count is Data[2] / 3 and a remainder is ignored; bytes 0x0D,
                                // 0xF7, 0x32 give 915250 and so 915.25. Values read back are not
                                // range-checked.
                                int Len = Frame_buffer[i].Data[2] / 3;
                                float[] f = new float[Len];
                                for (int j = 0; j < Len; j++)
                                {
                                    int kHz = Frame_buffer[i].Data[j * 3 + 5];
                                    kHz <<= 8;
                                    kHz += Frame_buffer[i].Data[j * 3 + 6];
                                    kHz <<= 8;
                                    kHz += Frame_buffer[i].Data[j * 3 + 7];
                                    f[j] = kHz / 1000f;
                                }
                                Frame_buffer.RemoveAt(i);
                                return f;
                            }
                        }
                    }
                }
                System.Threading.Thread.Sleep(1);
            }
            return new float[0];
        }

        /* COMMAND_SetFrequencyRegion						0x44          */
        /* 设置频率段 */
        public bool SetRegion(byte region)
        {
            StatusCode = 0xFF;
            // Only region values 0 to 12 are sent; anything larger returns false with StatusCode
            // at 0xFF.
            if ((region < 0) | (region > 12)) return false;
            if (Connect_Lable == 0) return false;
            // Seven bytes with length 1; for region 5 the checksum is 0x01 ^ 0x44 ^ 0x05 = 0x40.
            byte[] buff = new byte[7];
            buff[0] = 0xAA; buff[1] = 0x55;
            buff[2] = 0x01;
            buff[3] = 0x44;
            buff[4] = region;
            buff[5] = 0x00;
            for (int i = 2; i < buff.Length - 2; i++) buff[5] ^= buff[i];
            buff[6] = 0x0D;
            DataSend(buff, 0, buff.Length);
            FrameTimeOutClear(5000);
            System.Threading.Thread.Sleep(10);
            int rounds = 100;
            while (rounds-- > 0)
            {
                if (FrameReceive() > 0)
                {
                    for (int i = 0; i < Frame_buffer.Count; i++)
                    {
                        if (Frame_buffer[i].Data[3] == 0x44)
                        {
                            StatusCode = Frame_buffer[i].Data[4];
                            if (Frame_buffer[i].Data[4] == 0)
                            {
                                Frame_buffer.RemoveAt(i);
                                return true;
                            }
                            else
                            {
                                Frame_buffer.RemoveAt(i);
                                return false;
                            }
                        }
                    }
                }
                System.Threading.Thread.Sleep(1);
            }
            return false;
        }
        /* COMMAND_GetFrequencyRegion					    0x74            */
        /* 查询频率段 */
        public Region GetRegion() {
            StatusCode = 0xFF;
            Region region = new Region();
            if (Connect_Lable == 0) return region;
            byte[] buff = new byte[6];
            buff[0] = 0xAA; buff[1] = 0x55;
            buff[2] = 0x00;
            buff[3] = 0x74;
            buff[4] = 0x74;
            buff[5] = 0x0D;
            DataSend(buff, 0, buff.Length);
            FrameTimeOutClear(5000);
            System.Threading.Thread.Sleep(10);
            int rounds = 100;
            while (rounds-- > 0)
            {
                if (FrameReceive() > 0)
                {
                    for (int i = 0; i < Frame_buffer.Count; i++)
                    {
                        if (Frame_buffer[i].Data[3] == 0x74)
                        {
                            StatusCode = Frame_buffer[i].Data[4];
                            if (Frame_buffer[i].Data[4] == 0)
                            {
                                // Num keeps the raw byte even when it matches none of the Region
                                // constants; then Str keeps its default while IsBelievable is
                                // still set to true.
                                region.Num = Frame_buffer[i].Data[5];
                                switch (Frame_buffer[i].Data[5])
                                {
                                    case Region.Open:
                                        region.Str = "Open"; break;
                                    case Region.China1:
                                        region.Str = "China1"; break;
                                    case Region.China2:
                                        region.Str = "China2"; break;
                                    case Region.Europe:
                                        region.Str = "Europe"; break;
                                    case Region.Europe2:
                                        region.Str = "Europe2"; break;
                                    case Region.Europe3:
                                        region.Str = "Europe3"; break;
                                    case Region.US:
                                        region.Str = "US"; break;
                                    case Region.NA:
                                        region.Str = "NA"; break;
                                    case Region.Korea:
                                        region.Str = "Korea"; break;
                                    case Region.Korea2:
                                        region.Str = "Korea2"; break;
                                    case Region.Japan:
                                        region.Str = "Japan"; break;
                                    case Region.Australia:
                                        region.Str = "Australia"; break;
                                    case Region.India:
                                        region.Str = "India"; break;
                                }
                                region.IsBelievable = true;
                                Frame_buffer.RemoveAt(i);
                                return region;
                            }
                        }
                    }
                }
                System.Threading.Thread.Sleep(1);
            }
            return region;
        }

        /**************************************************************/
        /* COMMAND_SetGen2Configuration				0x45              */
        /* 设置Gen2 */
        public bool SetGen2(Gen2 gen2)
        {
            StatusCode = 0xFF;
            if (Connect_Lable == 0) return false;
            byte[] buff = new byte[14];
            buff[0] = 0xAA; buff[1] = 0x55;
            buff[2] = 0x08;
            buff[3] = 0x45;
            // Two fields are packed per byte, the first into the high nibble and only the second
            // masked to four bits: Q = 4 and Va = 1 give 0x41. A high-nibble value above 15 loses
            // its upper bits in the byte cast.
            buff[4] = (byte)((gen2.Q << 4) | (gen2.Va & 0xF));
            buff[5] = (byte)((gen2.Se << 4) | (gen2.T & 0xF));
            buff[6] = (byte)((gen2.M << 4) | (gen2.BL & 0xF));
            // Ta fills only the high nibble of buff[7]; buff[8] to buff[11] are sent as zeros,
            // making up the eight-byte payload the length 0x08 announces.
            buff[7] = (byte)((gen2.Ta << 4));
            buff[8] = 0x00;
            buff[9] = 0x00;
            buff[10] = 0x00;
            buff[11] = 0x00;
            buff[12] = 0x00;
            for (int i = 2; i < buff.Length - 2; i++) buff[12] ^= buff[i];
            buff[13] = 0x0D;
            DataSend(buff, 0, buff.Length);
            FrameTimeOutClear(5000);
            Delay(10);
            int rounds = 100;
            while (rounds-- > 0)
            {
                if (FrameReceive() > 0)
                {
                    for (int i = 0; i < Frame_buffer.Count; i++)
                    {
                        if (Frame_buffer[i].Data[3] == 0x45)
                        {
                            StatusCode = Frame_buffer[i].Data[4];
                            if (Frame_buffer[i].Data[4] == 0)
                            {
                                Frame_buffer.RemoveAt(i);
                                return true;
                            }
                            else
                            {
                                Frame_buffer.RemoveAt(i);
                                return false;
                            }
                        }
                    }
                }
                Delay(1);
            }
            return false;
        }
        /**************************************************************/
        /* COMMAND_GetGen2Configuration					0x75        */
        /* 查询Gen2 */
        public Gen2 GetGen2()
        {
            StatusCode = 0xFF;
            Gen2 _Gen2 = new Gen2();
            if (Connect_Lable == 0) return _Gen2;
            byte[] buff = new byte[6];
            buff[0] = 0xAA; buff[1] = 0x55;
            buff[2] = 0x00;
            buff[3] = 0x75;
            buff[4] = 0x75;
            buff[5] = 0x0D;
            DataSend(buff, 0, buff.Length);
            FrameTimeOutClear(5000);
            System.Threading.Thread.Sleep(10);
            int rounds = 100;
            while (rounds-- > 0)
            {
                if (FrameReceive() > 0)
                {
                    for (int i = 0; i < Frame_buffer.Count; i++)
                    {
                        if (Frame_buffer[i].Data[3] == 0x75)
                        {
                            StatusCode = Frame_buffer[i].Data[4];
                            if (Frame_buffer[i].Data[4] == 0)
                            {
                                // Unpacks the same nibble layout from Data[5] to Data[8], so
                                // values read here can be handed back to SetGen2 unchanged; the
                                // low nibble of Data[8] is ignored, matching the zero nibble
                                // SetGen2 sends.
                                _Gen2.Q = (byte)(Frame_buffer[i].Data[5] >> 4);
                                _Gen2.Va = (byte)(Frame_buffer[i].Data[5] & 0x0F);
                                _Gen2.Se = (byte)(Frame_buffer[i].Data[6] >> 4);
                                _Gen2.T = (byte)(Frame_buffer[i].Data[6] & 0x0F);
                                _Gen2.M = (byte)(Frame_buffer[i].Data[7] >> 4);
                                _Gen2.BL = (byte)(Frame_buffer[i].Data[7] & 0x0F);
                                _Gen2.Ta = (byte)(Frame_buffer[i].Data[8] >> 4);
                                _Gen2.IsBelievable = true;
                                Frame_buffer.RemoveAt(i);
                                return _Gen2;
                            }
                        }
                    }
                }
                System.Threading.Thread.Sleep(1);
            }
            return _Gen2;
        }

        /**************************************************************/
        /* COMMAND_SetGPIOOutput						0x51          */
        /* 设置GPIO状态 */
        public bool SetGPIO(byte Port, byte Dir, byte Value)
        {
            StatusCode = 0xFF;
            // Port must be 1 to 4 and Dir and Value 0 or 1. The payload order is Dir, Port, Value,
            // which differs from the parameter order.
            if ((Port < 1) | (Port > 4)) return false;
            if ((Dir < 0) | (Dir > 1)) return false;
            if ((Value < 0) | (Value > 1)) return false;
            if (Connect_Lable == 0) return false;
            byte[] buff = new byte[9];
            buff[0] = 0xAA; buff[1] = 0x55;
            buff[2] = 0x03;
            buff[3] = 0x51;
            buff[4] = Dir;
            buff[5] = Port;
            buff[6] = Value;
            buff[7] = 0x00;
            // For Port 2, Dir 1, Value 0 the checksum is 0x03 ^ 0x51 ^ 0x01 ^ 0x02 ^ 0x00 = 0x51.
            for (int i = 2; i < buff.Length - 2; i++) buff[7] ^= buff[i];
            buff[8] = 0x0D;
            DataSend(buff, 0, buff.Length);
            FrameTimeOutClear(5000);
            Delay(10);
            int rounds = 100;
            while (rounds-- > 0)
            {
                if (FrameReceive() > 0)
                {
                    for (int i = 0; i < Frame_buffer.Count; i++)
                    {
                        if (Frame_buffer[i].Data[3] == 0x51)
                        {
                            StatusCode = Frame_buffer[i].Data[4];
                            if (Frame_buffer[i].Data[4] == 0)
                            {
                                Frame_buffer.RemoveAt(i);
                                return true;
                            }
                            else
                            {
                                Frame_buffer.RemoveAt(i);
                                return false;
                            }
                        }
                    }
                }
                Delay(1);
            }
            return false;
        }

        /* COMMAND_GetGPIOOutput						0x81          */
        /* 查询GPIO状态 */
        public GPIO GetGPIO()
        {
            StatusCode = 0xFF;
            GPIO gpio = new GPIO();
            if (Connect_Lable == 0) return gpio;
            byte[] buff = new byte[6];
            buff[0] = 0xAA; buff[1] = 0x55;
            buff[2] = 0x00;
            buff[3] = 0x81;
            buff[4] = 0x81;
            buff[5] = 0x0D;
            DataSend(buff, 0, buff.Length);
            FrameTimeOutClear(5000);
            System.Threading.Thread.Sleep(10);
            int rounds = 100;
            while (rounds-- > 0)
            {
                if (FrameReceive() > 0)
                {
                    for (int i = 0; i < Frame_buffer.Count; i++)
                    {
                        if (Frame_buffer[i].Data[3] == 0x81)
                        {
                            StatusCode = Frame_buffer[i].Data[4];
                            if (Frame_buffer[i].Data[4] == 0)
                            {
                                // Dir and Value keep the raw bytes. Bits 0 to 3 of each stand for
                                // pins 1 to 4: a set Dir bit gives "IN", a set Value bit gives
                                // "High". Data[5] = 0x05 reports pins 1 and 3 as IN and pins 2 and
                                // 4 as OUT.
                                gpio.Dir = Frame_buffer[i].Data[5];
                                gpio.Value = Frame_buffer[i].Data[6];
                                if ((Frame_buffer[i].Data[5] & 0x01) == 0x01) gpio.Gpio1Dir = "IN";
                                else gpio.Gpio1Dir = "OUT";
                                if ((Frame_buffer[i].Data[5] & 0x02) == 0x02) gpio.Gpio2Dir = "IN";
                                else gpio.Gpio2Dir = "OUT";
                                if ((Frame_buffer[i].Data[5] & 0x04) == 0x04) gpio.Gpio3Dir = "IN";
                                else gpio.Gpio3Dir = "OUT";
                                if ((Frame_buffer[i].Data[5] & 0x08) == 0x08) gpio.Gpio4Dir = "IN";
                                else gpio.Gpio4Dir = "OUT";
                                if ((Frame_buffer[i].Data[6] & 0x01) == 0x01) gpio.Gpio1Level = "High";
                                else gpio.Gpio1Level = "Low";
                                if ((Frame_buffer[i].Data[6] & 0x02) == 0x02) gpio.Gpio2Level = "High";
                                else gpio.Gpio2Level = "Low";
                                if ((Frame_buffer[i].Data[6] & 0x04) == 0x04) gpio.Gpio3Level = "High";
                                else gpio.Gpio3Level = "Low";
                                if ((Frame_buffer[i].Data[6] & 0x08) == 0x08) gpio.Gpio4Level = "High";
                                else gpio.Gpio4Level = "Low";
                                Frame_buffer.RemoveAt(i);
                                gpio.IsBelievable = true;
                                return gpio;
                            }
                        }
                    }
                }
                Delay(1);
            }
            return gpio;
        }

        public bool SaveSetting()
        {
            StatusCode = 0xFF;
            if (Connect_Lable == 0) return false;
            // Fourteen-byte frame whose eight-byte payload is a fixed seven-letter ASCII word and
            // a zero byte. The checksum loop covers indices 2 to 11, so that zero byte takes part,
            // though it does not change the XOR.
            byte[] buff = new byte[14];
            buff[0] = 0xAA; buff[1] = 0x55;
            buff[2] = 0x08;
            buff[3] = 0x5F;
            buff[4] = (byte)'G';
            buff[5] = (byte)'E';
            buff[6] = (byte)'N';
            buff[7] = (byte)'R';
            buff[8] = (byte)'A';
            buff[9] = (byte)'C';
            buff[10] = (byte)'E';
            buff[11] = 0x00;
            buff[12] = 0x00;
            for (int i = 2; i < 12; i++) buff[12] ^= buff[i];
            buff[13] = 0x0D;
            DataSend(buff, 0, buff.Length);
            FrameTimeOutClear(5000);
            Delay(10);
            int rounds = 100;
            while (rounds-- > 0)
            {
                if (FrameReceive() > 0)
                {
                    for (int i = 0; i < Frame_buffer.Count; i++)
                    {
                        if (Frame_buffer[i].Data[3] == 0x5F)
                        {
                            StatusCode = Frame_buffer[i].Data[4];
                            if (Frame_buffer[i].Data[4] == 0)
                            {
                                Frame_buffer.RemoveAt(i);
                                return true;
                            }
                            else
                            {
                                Frame_buffer.RemoveAt(i);
                                return false;
                            }
                        }
                    }
                }
                Delay(1);
            }
            return false;
        }

        /**************************************************************/
        /* COMMAND_GetReaderTemperature					0x90          */
        public int GetTemperature()
        {
            StatusCode = 0xFF;
            // 555 is the error result for no link, a failed status or a timeout. A real reading
            // cannot produce it, because converted values stay within 0 to 127.
            if (Connect_Lable == 0) return 555;//异常
            byte[] buff = new byte[6];
            buff[0] = 0xAA; buff[1] = 0x55;
            buff[2] = 0x00;
            buff[3] = 0x90;
            buff[4] = 0x90;
            buff[5] = 0x0D;
            DataSend(buff, 0, buff.Length);
            FrameTimeOutClear(5000);
            Delay(10);
            int rounds = 100;
            while (rounds-- > 0)
            {
                if (FrameReceive() > 0)
                {
                    for (int i = 0; i < Frame_buffer.Count; i++)
                    {
                        if (Frame_buffer[i].Data[3] == 0x90)
                        {
                            StatusCode = Frame_buffer[i].Data[4];
                            if (Frame_buffer[i].Data[4] == 0)
                            {
                                int temperature = Frame_buffer[i].Data[5];
                                // A byte above 127 loses 128, so 0x85 (133) returns 5 and 0xFF
                                // returns 127; the result is never negative.
                                if (temperature > 127) temperature -= 128;
                                Frame_buffer.RemoveAt(i);
                                return temperature;
                            }
                            // A nonzero status removes the frame and returns 555 at once, with the
                            // status kept in StatusCode.
                            Frame_buffer.RemoveAt(i);
                            return 555;
                        }
                    }
                }
                Delay(1);
            }
            return 555;//异常
        }

        /**************************************************************/
        /* 单次询查标签 */
        public TagInfo TagSingleInventory(SelectPlan select, int time)
        {
            StatusCode = 0xFF;
            TagInfo TF = new TagInfo();
            // A negative time is rejected. Larger values are sent as their low 16 bits, high byte
            // at buff[4], while the local wait uses the full int: time 70000 goes out as 0x11 0x70
            // yet the loop allows 70200 rounds.
            if (time < 0) return TF;
            if (Connect_Lable == 0) return TF;
            int Len = select.Data.Length;
            // Layout: header, length, command 0x02, two time bytes, select bank, four BitAddress
            // bytes, BitLength, the select data, checksum and terminator, so Len + 14 bytes with a
            // length byte of Len + 8; two data bytes give a 16-byte frame with length 10.
            int buffLength = Len + 14;
            byte[] buff = new byte[buffLength];
            buff[0] = 0xAA; buff[1] = 0x55;
            buff[2] = (byte)(buffLength - 6);
            buff[3] = 0x02;
            buff[5] = (byte)(time & 0xff);
            buff[4] = (byte)((time >> 8) & 0xff);
            buff[6] = select.Bank;
            buff[7] = select.BitAddress[0];
            buff[8] = select.BitAddress[1];
            buff[9] = select.BitAddress[2];
            buff[10] = select.BitAddress[3];
            buff[11] = select.BitLength;
            for (int i = 0; i < Len; i++)
            {
                buff[i + 12] = select.Data[i];
            }
            int checksumIndex = buffLength - 2; buff[checksumIndex] = 0x00;
            for (int i = 2; i < checksumIndex; i++) buff[checksumIndex] ^= buff[i];
            buff[buffLength - 1] = 0x0D;
            DataSend(buff, 0, buff.Length);
            FrameTimeOutClear(5000);
            Delay(10);
            // The wait budget grows with the requested time: time plus 200 rounds of Delay(1).
            int rounds = time + 200;
            while (rounds-- > 0)
            {
                if (FrameReceive() > 0)
                {
                    for (int i = 0; i < Frame_buffer.Count; i++)
                    {
                        if (Frame_buffer[i].Data[3] == 0x02)
                        {
                            StatusCode = Frame_buffer[i].Data[4];
                            // TagRecordEnd first checks that one whole tag record starting at
                            // Data[6] ends before the checksum, so the fixed-offset reads below
                            // stay in range. A 0x02 reply with a failed status or a record that
                            // does not fit is removed and the empty TagInfo returned.
                            if (Frame_buffer[i].Data[4] == 0 && TagRecordEnd(Frame_buffer[i], 6, -1) >= 0)
                            {
                                // Only the first record is read even if the reply holds several.
                                // Its fields are count, RSSI, antenna and two PC bytes at Data[6]
                                // to Data[10], then the EPC from Data[11].
                                TF.Count = Frame_buffer[i].Data[6];
                                TF.RSSI = Frame_buffer[i].Data[7];
                                // RSSI arrives as a signed byte: 200 (0xC8) becomes -56.
                                if (TF.RSSI > 127) TF.RSSI -= 256;
                                TF.Antana = Frame_buffer[i].Data[8];
                                TF.PC[0] = Frame_buffer[i].Data[9];
                                TF.PC[1] = Frame_buffer[i].Data[10];
                                // The top five bits of the first PC byte give the EPC length in
                                // 16-bit words, so PC[0] = 0x30 means 6 words, 12 bytes.
                                int j = (TF.PC[0] >> 3) * 2;
                                byte[] epc = new byte[j];
                                for (int jj = 0; jj < j; jj++)
                                {
                                    epc[jj] = Frame_buffer[i].Data[jj + 11];
                                    // EPCstring grows as uppercase two-digit hex, 12 bytes giving
                                    // 24 characters; the time-span methods use it as the key when
                                    // merging repeated reads.
                                    TF.EPCstring += epc[jj].ToString("X2");
                                }
                                TF.EPC = epc;
                                TF.PCstring = TF.PC[0].ToString("X2") + TF.PC[1].ToString("X2");
                                // Time is the moment FrameReceive parsed the frame, not the moment
                                // this method returns.
                                TF.Time = Frame_buffer[i].Time;
                                Frame_buffer.RemoveAt(i);
                                return TF;
                            }
                            Frame_buffer.RemoveAt(i);
                            return TF;
                        }
                    }
                }
                Delay(1);
            }
            return TF;
        }
        public TagInfo TagSingleInventory(int time)
        {
            StatusCode = 0xFF;
            TagInfo TF = new TagInfo();
            if (time < 0) return TF;
            if (Connect_Lable == 0) return TF;
            // The form without a select plan is eight bytes: length 2 covers only the two time
            // bytes, and the checksum XORs indices 2 to 5. For time 100 those are 02 02 00 64,
            // giving 0x64.
            byte[] buff = new byte[8];
            buff[0] = 0xAA; buff[1] = 0x55;
            buff[2] = 0x02;
            buff[3] = 0x02;
            buff[4] = (byte)((time >> 8) & 0xff);
            buff[5] = (byte)(time & 0xff);
            buff[6] = 0x00;
            for (int i = 2; i < 6; i++) buff[6] ^= buff[i];
            buff[7] = 0x0D;
            DataSend(buff, 0, buff.Length);
            FrameTimeOutClear(5000);
            Delay(10);
            int rounds = time + 200;
            while (rounds-- > 0)
            {
                if (FrameReceive() > 0)
                {
                    for (int i = 0; i < Frame_buffer.Count; i++)
                    {
                        if (Frame_buffer[i].Data[3] == 0x02)
                        {
                            StatusCode = Frame_buffer[i].Data[4];
                            // Same acceptance test and record layout as the overload with a select
                            // plan: one record from Data[6], EPC length from the PC bits.
                            if (Frame_buffer[i].Data[4] == 0 && TagRecordEnd(Frame_buffer[i], 6, -1) >= 0)
                            {
                                TF.Count = Frame_buffer[i].Data[6];
                                TF.RSSI = Frame_buffer[i].Data[7];
                                if (TF.RSSI > 127) TF.RSSI -= 256;
                                TF.Antana = Frame_buffer[i].Data[8];
                                TF.PC[0] = Frame_buffer[i].Data[9];
                                TF.PC[1] = Frame_buffer[i].Data[10];
                                int j = (TF.PC[0] >> 3) * 2;
                                byte[] epc = new byte[j];
                                for (int jj = 0; jj < j; jj++)
                                {
                                    epc[jj] = Frame_buffer[i].Data[jj + 11];
                                    TF.EPCstring += epc[jj].ToString("X2");
                                }
                                TF.EPC = epc;
                                TF.PCstring = TF.PC[0].ToString("X2") + TF.PC[1].ToString("X2");
                                TF.Time = Frame_buffer[i].Time;
                                Frame_buffer.RemoveAt(i);
                                return TF;
                            }
                            Frame_buffer.RemoveAt(i);
                            return TF;
                        }
                    }
                }
                Delay(1);
            }
            return TF;
        }
        /*持续询查标签*/
        public List<TagInfo> TagTimeSpanInventory(SelectPlan select, int time)
        {
            StatusCode = 0xFF;
            // Tags seen during the whole window are merged into one list by EPCstring; the
            // capacity of 1024 is only a starting size, not a limit.
            List<TagInfo> TagList = new List<TagInfo>(1024);
            if (Connect_Lable == 0) return TagList;
            if (time < 0) return TagList;
            if (Connect_Lable == 0) return TagList;
            int Len = select.Data.Length;
            int buffLength = Len + 14;
            byte[] buff = new byte[buffLength];
            buff[0] = 0xAA; buff[1] = 0x55;
            buff[2] = (byte)(buffLength - 6);
            buff[3] = 0x02;
            buff[5] = (byte)(time & 0xff);
            buff[4] = (byte)((time >> 8) & 0xff);
            buff[6] = select.Bank;
            buff[7] = select.BitAddress[0];
            buff[8] = select.BitAddress[1];
            buff[9] = select.BitAddress[2];
            buff[10] = select.BitAddress[3];
            buff[11] = select.BitLength;
            for (int i = 0; i < Len; i++)
            {
                buff[i + 12] = select.Data[i];
            }
            int checksumIndex = buffLength - 2; buff[checksumIndex] = 0x00;
            for (int i = 2; i < checksumIndex; i++) buff[checksumIndex] ^= buff[i];
            buff[buffLength - 1] = 0x0D;
            DataSend(buff, 0, buff.Length);
            // LastTime is taken right after sending, so the window counts from the send and
            // includes the initial Delay(10).
            DateTime LastTime = DateTime.Now;
            FrameTimeOutClear(5000);
            Delay(10);
            // The window is the requested time plus 100 ms of wall-clock time, however many
            // polling rounds that takes; time 1000 keeps polling until more than 1100 ms have
            // passed.
            time += 100;
            int elapsed = 0;
            while (elapsed <= time)
            {
                if (FrameReceive() > 0)
                {
                    // Frames are walked from the newest end down so RemoveAt(i) shifts only
                    // entries already visited. Every 0x02 frame is removed, whether or not its
                    // records were usable.
                    for (int i = Frame_buffer.Count - 1; i >= 0; i--)
                    {
                        if (Frame_buffer[i].Data[3] == 0x02)
                        {
                            StatusCode = Frame_buffer[i].Data[4];
                            // TagRecordsFit walks all declared records before any is read, so a
                            // frame whose records would run past its payload is dropped whole
                            // rather than half-parsed.
                            if (Frame_buffer[i].Data[4] == 0 && TagRecordsFit(Frame_buffer[i], -1))
                            {
                                // Data[5] is the number of records. They follow one another from
                                // Data[6] with no gaps, and jj carries the read position from each
                                // record to the next.
                                int len = Frame_buffer[i].Data[5];
                                int jj = 6;
                                for (int j = 0; j < len; j++)
                                {
                                    TagInfo TF = new TagInfo();
                                    TF.Count = Frame_buffer[i].Data[jj++];
                                    TF.RSSI = Frame_buffer[i].Data[jj++];
                                    if (TF.RSSI > 127) TF.RSSI -= 256;
                                    TF.Antana = Frame_buffer[i].Data[jj++];
                                    TF.PC[0] = Frame_buffer[i].Data[jj++];
                                    TF.PC[1] = Frame_buffer[i].Data[jj++];
                                    int m = (TF.PC[0] >> 3) * 2;
                                    TF.EPC = new byte[m];
                                    for (int k = 0; k < m; k++)
                                    {
                                        TF.EPC[k] = Frame_buffer[i].Data[jj++];
                                        TF.EPCstring += TF.EPC[k].ToString("X2");
                                    }
                                    TF.PCstring = TF.PC[0].ToString("X2") + TF.PC[1].ToString("X2");
                                    TF.Time = Frame_buffer[i].Time;
                                    // Duplicates are found by a linear search on EPCstring: counts
                                    // add up, the stronger RSSI wins together with its antenna,
                                    // and Time takes the value of the record merged last. A tag
                                    // read 3 times at -60 and then 2 times at -50 ends with Count
                                    // 5 and RSSI -50.
                                    int found = 0;
                                    foreach (TagInfo t in TagList)
                                    {
                                        if (t.EPCstring == TF.EPCstring)
                                        {
                                            t.Count += TF.Count;
                                            if (t.RSSI < TF.RSSI) { t.RSSI = TF.RSSI; t.Antana = TF.Antana; }
                                            t.Time = TF.Time;
                                            found = 1; break;
                                        }
                                    }
                                    if (found == 0)
                                    {
                                        TagList.Add(TF);
                                    }
                                }
                            }
                            Frame_buffer.RemoveAt(i);
                        }
                    }
                }
                Delay(1);
                // elapsed is recomputed from the clock after each round, so slow parsing reduces
                // the number of rounds but does not lengthen the window.
                elapsed = (int)DateTime.Now.Subtract(LastTime).TotalMilliseconds;
            }
            return TagList;
        }
        public List<TagInfo> TagTimeSpanInventory(int time)
        {
            StatusCode = 0xFF;
            List<TagInfo> TagList = new List<TagInfo>(1024);
            if (Connect_Lable == 0) return TagList;
            if (time < 0) return TagList;
            if (Connect_Lable == 0) return TagList;
            // Sends the same eight-byte request as TagSingleInventory(int) and collects replies
            // exactly as the overload with a select plan does.
            byte[] buff = new byte[8];
            buff[0] = 0xAA; buff[1] = 0x55;
            buff[2] = 0x02;
            buff[3] = 0x02;
            buff[4] = (byte)((time >> 8) & 0xff);
            buff[5] = (byte)(time & 0xff);
            buff[6] = 0x00;
            for (int i = 2; i < 6; i++) buff[6] ^= buff[i];
            buff[7] = 0x0D;
            DataSend(buff, 0, buff.Length);
            DateTime LastTime = DateTime.Now;
            FrameTimeOutClear(5000);
            Delay(10);
            time += 100;
            int elapsed = 0;
            while (elapsed <= time)
            {
                if (FrameReceive() > 0)
                {
                    for (int i = Frame_buffer.Count - 1; i >= 0; i--)
                    {
                        if (Frame_buffer[i].Data[3] == 0x02)
                        {
                            StatusCode = Frame_buffer[i].Data[4];
                            if (Frame_buffer[i].Data[4] == 0 && TagRecordsFit(Frame_buffer[i], -1))
                            {
                                int len = Frame_buffer[i].Data[5];
                                int jj = 6;
                                for (int j = 0; j < len; j++)
                                {
                                    TagInfo TF = new TagInfo();
                                    TF.Count = Frame_buffer[i].Data[jj++];
                                    TF.RSSI = Frame_buffer[i].Data[jj++];
                                    if (TF.RSSI > 127) TF.RSSI -= 256;
                                    TF.Antana = Frame_buffer[i].Data[jj++];
                                    TF.PC[0] = Frame_buffer[i].Data[jj++];
                                    TF.PC[1] = Frame_buffer[i].Data[jj++];
                                    int m = (TF.PC[0] >> 3) * 2;
                                    TF.EPC = new byte[m];
                                    for (int k = 0; k < m; k++)
                                    {
                                        TF.EPC[k] = Frame_buffer[i].Data[jj++];
                                        TF.EPCstring += TF.EPC[k].ToString("X2");
                                    }
                                    TF.PCstring = TF.PC[0].ToString("X2") + TF.PC[1].ToString("X2");
                                    TF.Time = Frame_buffer[i].Time;
                                    int found = 0;
                                    foreach (TagInfo t in TagList)
                                    {
                                        if (t.EPCstring == TF.EPCstring)
                                        {
                                            t.Count += TF.Count;
                                            if (t.RSSI < TF.RSSI) { t.RSSI = TF.RSSI; t.Antana = TF.Antana; }
                                            t.Time = TF.Time;
                                            found = 1; break;
                                        }
                                    }
                                    if (found == 0)
                                    {
                                        TagList.Add(TF);
                                    }
                                }
                            }
                            Frame_buffer.RemoveAt(i);
                        }
                    }
                }
                Delay(1);
                elapsed = (int)DateTime.Now.Subtract(LastTime).TotalMilliseconds;
            }
            return TagList;
        }

        /* 标签写 */
        public bool TagWrite(byte[] AccessPassword, SelectPlan select, WritePlan write, int time)
        {
            StatusCode = 0xFF;
            if (time < 0) return false;
            if (Connect_Lable == 0) return false;
            // The access password must be exactly four bytes. WordLength is sent as given and is
            // not compared with the length of write.Data.
            if (AccessPassword.Length != 4) return false;
            int Len1 = select.Data.Length;
            int Len2 = write.Data.Length;
            // 16 fixed bytes (header, length, command, two time bytes, four password bytes, select
            // bank, four BitAddress bytes, BitLength), the select data, six write-plan bytes
            // (bank, four WordAddress bytes, WordLength), the write data, checksum and terminator.
            // Two select bytes and four write bytes give 30 bytes and a length byte of 24.
            int buffLength = 16 + Len1 + 6 + Len2 + 2;
            byte[] buff = new byte[buffLength];
            int index = 0;
            buff[index++] = 0xAA; buff[index++] = 0x55;
            buff[index++] = (byte)(buffLength - 6);
            buff[index++] = 0x03;
            buff[index++] = (byte)((time >> 8) & 0xff);
            buff[index++] = (byte)(time & 0xff);
            buff[index++] = AccessPassword[0];
            buff[index++] = AccessPassword[1];
            buff[index++] = AccessPassword[2];
            buff[index++] = AccessPassword[3];
            buff[index++] = select.Bank;
            buff[index++] = select.BitAddress[0];
            buff[index++] = select.BitAddress[1];
            buff[index++] = select.BitAddress[2];
            buff[index++] = select.BitAddress[3];
            buff[index++] = select.BitLength;
            for (int i = 0; i < Len1; i++)
            {
                buff[index++] = select.Data[i];
            }
            buff[index++] = write.Bank;
            buff[index++] = write.WordAddress[0];
            buff[index++] = write.WordAddress[1];
            buff[index++] = write.WordAddress[2];
            buff[index++] = write.WordAddress[3];
            buff[index++] = write.WordLength;
            for (int i = 0; i < Len2; i++)
            {
                buff[index++] = write.Data[i];
            }
            // index now points at the checksum slot, so the XOR over indices 2 to index - 1 covers
            // everything after the header, and the terminator goes into the next and last byte.
            buff[index] = 0x00;
            for (int i = 2; i < index; i++) buff[index] ^= buff[i];
            index++;
            buff[index] = 0x0D;
            DataSend(buff, 0, buff.Length);
            FrameTimeOutClear(5000);
            Delay(10);
            // The wait is time plus 100 rounds; the first 0x03 reply decides the result either
            // way.
            int rounds = time + 100;
            while (rounds-- > 0)
            {
                if (FrameReceive() > 0)
                {
                    for (int i = 0; i < Frame_buffer.Count; i++)
                    {
                        if (Frame_buffer[i].Data[3] == 0x03)
                        {
                            StatusCode = Frame_buffer[i].Data[4];
                            if (Frame_buffer[i].Data[4] == 0)
                            {
                                Frame_buffer.RemoveAt(i);
                                return true;
                            }
                            Frame_buffer.RemoveAt(i);
                            return false;
                        }
                    }
                }
                Delay(1);
            }
            return false;
        }

        /**********************************************************/
        /* 标签读 */
        public byte[] TagRead(byte[] AccessPassword, SelectPlan select, ReadPlan read, int time)
        {
            StatusCode = 0xFF;
            if (time < 0) return new byte[0];
            if (Connect_Lable == 0) return new byte[0];
            if (AccessPassword.Length != 4) return new byte[0];
            int Len1 = select.Data.Length;
            // Same 16-byte prefix as TagWrite, then the select data, six read-plan bytes, checksum
            // and terminator: 16 + Len1 + 8 bytes in all.
            int buffLength = 16 + Len1 + 8;
            byte[] buff = new byte[buffLength];
            int index = 0;
            buff[index++] = 0xAA; buff[index++] = 0x55;
            buff[index++] = (byte)(buffLength - 6);
            buff[index++] = 0x04;
            buff[index++] = (byte)((time >> 8) & 0xff);
            buff[index++] = (byte)(time & 0xff);
            buff[index++] = AccessPassword[0];
            buff[index++] = AccessPassword[1];
            buff[index++] = AccessPassword[2];
            buff[index++] = AccessPassword[3];
            buff[index++] = select.Bank;
            buff[index++] = select.BitAddress[0];
            buff[index++] = select.BitAddress[1];
            buff[index++] = select.BitAddress[2];
            buff[index++] = select.BitAddress[3];
            buff[index++] = select.BitLength;
            for (int i = 0; i < Len1; i++)
            {
                buff[index++] = select.Data[i];
            }
            buff[index++] = read.Bank;
            buff[index++] = read.WordAddress[0];
            buff[index++] = read.WordAddress[1];
            buff[index++] = read.WordAddress[2];
            buff[index++] = read.WordAddress[3];
            buff[index++] = read.WordLength;
            buff[index] = 0x00;
            for (int i = 2; i < index; i++) buff[index] ^= buff[i];
            index++;
            buff[index] = 0x0D;
            DataSend(buff, 0, buff.Length);
            FrameTimeOutClear(5000);
            Delay(10);
            int rounds = time + 100;
            while (rounds-- > 0)
            {
                if (FrameReceive() > 0)
                {
                    for (int i = 0; i < Frame_buffer.Count; i++)
                    {
                        if (Frame_buffer[i].Data[3] == 0x04)
                        {
                            StatusCode = Frame_buffer[i].Data[4];
                            if (Frame_buffer[i].Data[4] == 0)
                            {
                                // The payload after the status is Data[2] bytes from Data[5], and
                                // all of it is returned; a length of 8 returns Data[5] to
                                // Data[12].
                                int Len2 = Frame_buffer[i].Data[2];//后面字节长度
                                byte[] data = new byte[Len2];
                                for (int j = 0; j < Len2; j++)
                                {
                                    data[j] = Frame_buffer[i].Data[j + 5];
                                }
                                Frame_buffer.RemoveAt(i);
                                return data;
                            }
                            Frame_buffer.RemoveAt(i);
                            return new byte[0];
                        }
                    }
                }
                Delay(1);
            }
            // An empty array stands for every failure, so StatusCode is what tells a tag error (a
            // nonzero code) from a timeout or bad argument (0xFF).
            return new byte[0];
        }

        /**********************************************************/
        /* 标签锁 */
        public bool TagLock(byte[] AccessPassword, SelectPlan select, byte[] LockParameter, int time)
        {
            StatusCode = 0xFF;
            if (time < 0) return false;
            // LockParameter must be three bytes; they are sent as given after the select data,
            // making the frame 16 + Len1 + 5 bytes.
            if (LockParameter.Length != 3) return false;
            if (Connect_Lable == 0) return false;
            if (AccessPassword.Length != 4) return false;
            int Len1 = select.Data.Length;
            int buffLength = 16 + Len1 + 5;
            byte[] buff = new byte[buffLength];
            int index = 0;
            buff[index++] = 0xAA; buff[index++] = 0x55;
            buff[index++] = (byte)(buffLength - 6);
            buff[index++] = 0x05;
            buff[index++] = (byte)((time >> 8) & 0xff);
            buff[index++] = (byte)(time & 0xff);
            buff[index++] = AccessPassword[0];
            buff[index++] = AccessPassword[1];
            buff[index++] = AccessPassword[2];
            buff[index++] = AccessPassword[3];
            buff[index++] = select.Bank;
            buff[index++] = select.BitAddress[0];
            buff[index++] = select.BitAddress[1];
            buff[index++] = select.BitAddress[2];
            buff[index++] = select.BitAddress[3];
            buff[index++] = select.BitLength;
            for (int i = 0; i < Len1; i++)
            {
                buff[index++] = select.Data[i];
            }
            buff[index++] = LockParameter[0];
            buff[index++] = LockParameter[1];
            buff[index++] = LockParameter[2];
            buff[index] = 0x00;
            for (int i = 2; i < index; i++) buff[index] ^= buff[i];
            index++;
            buff[index] = 0x0D;
            DataSend(buff, 0, buff.Length);
            FrameTimeOutClear(5000);
            Delay(10);
            int rounds = time + 100;
            while (rounds-- > 0)
            {
                if (FrameReceive() > 0)
                {
                    for (int i = 0; i < Frame_buffer.Count; i++)
                    {
                        if (Frame_buffer[i].Data[3] == 0x05)
                        {
                            StatusCode = Frame_buffer[i].Data[4];
                            if (Frame_buffer[i].Data[4] == 0)
                            {
                                Frame_buffer.RemoveAt(i);
                                return true;
                            }
                            Frame_buffer.RemoveAt(i);
                            return false;
                        }
                    }
                }
                Delay(1);
            }
            return false;
        }

        /**********************************************************/
        /* 标签杀 */
        public bool TagKill(byte[] KillPassword, SelectPlan select, int time)
        {
            StatusCode = 0xFF;
            if (time < 0) return false;
            // The four-byte kill password fills the slot the other tag commands use for the access
            // password; the frame is the 16-byte prefix, the select data, checksum and terminator.
            if (KillPassword.Length != 4) return false;
            if (Connect_Lable == 0) return false;
            int Len1 = select.Data.Length;
            int buffLength = 16 + Len1 + 2;
            byte[] buff = new byte[buffLength];
            int index = 0;
            buff[index++] = 0xAA; buff[index++] = 0x55;
            buff[index++] = (byte)(buffLength - 6);
            buff[index++] = 0x06;
            buff[index++] = (byte)((time >> 8) & 0xff);
            buff[index++] = (byte)(time & 0xff);
            buff[index++] = KillPassword[0];
            buff[index++] = KillPassword[1];
            buff[index++] = KillPassword[2];
            buff[index++] = KillPassword[3];
            buff[index++] = select.Bank;
            buff[index++] = select.BitAddress[0];
            buff[index++] = select.BitAddress[1];
            buff[index++] = select.BitAddress[2];
            buff[index++] = select.BitAddress[3];
            buff[index++] = select.BitLength;
            for (int i = 0; i < Len1; i++)
            {
                buff[index++] = select.Data[i];
            }
            buff[index] = 0x00;
            for (int i = 2; i < index; i++) buff[index] ^= buff[i];
            index++;
            buff[index] = 0x0D;
            DataSend(buff, 0, buff.Length);
            FrameTimeOutClear(5000);
            Delay(10);
            int rounds = time + 100;
            while (rounds-- > 0)
            {
                if (FrameReceive() > 0)
                {
                    for (int i = 0; i < Frame_buffer.Count; i++)
                    {
                        if (Frame_buffer[i].Data[3] == 0x06)
                        {
                            StatusCode = Frame_buffer[i].Data[4];
                            if (Frame_buffer[i].Data[4] == 0)
                            {
                                Frame_buffer.RemoveAt(i);
                                return true;
                            }
                            Frame_buffer.RemoveAt(i);
                            return false;
                        }
                    }
                }
                Delay(1);
            }
            return false;
        }

        /***********************************************************/
        /* 标签块写 */
        public bool TagBlockWrite(byte[] AccessPassword, SelectPlan select, WritePlan write, int time)
        {
            StatusCode = 0xFF;
            if (time < 0) return false;
            if (Connect_Lable == 0) return false;
            if (AccessPassword.Length != 4) return false;
            int Len1 = select.Data.Length;
            int Len2 = write.Data.Length;
            // Built byte for byte like TagWrite, differing only in command byte 0x07, which is
            // also the byte the reply must echo.
            int buffLength = 16 + Len1 + 6 + Len2 + 2;
            byte[] buff = new byte[buffLength];
            int index = 0;
            buff[index++] = 0xAA; buff[index++] = 0x55;
            buff[index++] = (byte)(buffLength - 6);
            buff[index++] = 0x07;
            buff[index++] = (byte)((time >> 8) & 0xff);
            buff[index++] = (byte)(time & 0xff);
            buff[index++] = AccessPassword[0];
            buff[index++] = AccessPassword[1];
            buff[index++] = AccessPassword[2];
            buff[index++] = AccessPassword[3];
            buff[index++] = select.Bank;
            buff[index++] = select.BitAddress[0];
            buff[index++] = select.BitAddress[1];
            buff[index++] = select.BitAddress[2];
            buff[index++] = select.BitAddress[3];
            buff[index++] = select.BitLength;
            for (int i = 0; i < Len1; i++)
            {
                buff[index++] = select.Data[i];
            }
            buff[index++] = write.Bank;
            buff[index++] = write.WordAddress[0];
            buff[index++] = write.WordAddress[1];
            buff[index++] = write.WordAddress[2];
            buff[index++] = write.WordAddress[3];
            buff[index++] = write.WordLength;
            for (int i = 0; i < Len2; i++)
            {
                buff[index++] = write.Data[i];
            }
            buff[index] = 0x00;
            for (int i = 2; i < index; i++) buff[index] ^= buff[i];
            index++;
            buff[index] = 0x0D;
            DataSend(buff, 0, buff.Length);
            FrameTimeOutClear(5000);
            Delay(10);
            int rounds = time + 100;
            while (rounds-- > 0)
            {
                if (FrameReceive() > 0)
                {
                    for (int i = 0; i < Frame_buffer.Count; i++)
                    {
                        if (Frame_buffer[i].Data[3] == 0x07)
                        {
                            StatusCode = Frame_buffer[i].Data[4];
                            if (Frame_buffer[i].Data[4] == 0)
                            {
                                Frame_buffer.RemoveAt(i);
                                return true;
                            }
                            Frame_buffer.RemoveAt(i);
                            return false;
                        }
                    }
                }
                Delay(1);
            }
            return false;
        }
        /***********************************************************/
        /* 标签块擦除 */
        public bool TagBlockErase(byte[] AccessPassword, SelectPlan select, ErasePlan erase, int time)
        {
            StatusCode = 0xFF;
            if (time < 0) return false;
            if (Connect_Lable == 0) return false;
            if (AccessPassword.Length != 4) return false;
            int Len1 = select.Data.Length;
            // The ErasePlan sits where TagRead puts its read plan, bank then four WordAddress
            // bytes then WordLength, with no data bytes after it.
            int buffLength = 16 + Len1 + 8;
            byte[] buff = new byte[buffLength];
            int index = 0;
            buff[index++] = 0xAA; buff[index++] = 0x55;
            buff[index++] = (byte)(buffLength - 6);
            buff[index++] = 0x08;
            buff[index++] = (byte)((time >> 8) & 0xff);
            buff[index++] = (byte)(time & 0xff);
            buff[index++] = AccessPassword[0];
            buff[index++] = AccessPassword[1];
            buff[index++] = AccessPassword[2];
            buff[index++] = AccessPassword[3];
            buff[index++] = select.Bank;
            buff[index++] = select.BitAddress[0];
            buff[index++] = select.BitAddress[1];
            buff[index++] = select.BitAddress[2];
            buff[index++] = select.BitAddress[3];
            buff[index++] = select.BitLength;
            for (int i = 0; i < Len1; i++)
            {
                buff[index++] = select.Data[i];
            }
            buff[index++] = erase.Bank;
            buff[index++] = erase.WordAddress[0];
            buff[index++] = erase.WordAddress[1];
            buff[index++] = erase.WordAddress[2];
            buff[index++] = erase.WordAddress[3];
            buff[index++] = erase.WordLength;
            buff[index] = 0x00;
            for (int i = 2; i < index; i++) buff[index] ^= buff[i];
            index++;
            buff[index] = 0x0D;
            DataSend(buff, 0, buff.Length);
            FrameTimeOutClear(5000);
            Delay(10);
            int rounds = time + 100;
            while (rounds-- > 0)
            {
                if (FrameReceive() > 0)
                {
                    for (int i = 0; i < Frame_buffer.Count; i++)
                    {
                        if (Frame_buffer[i].Data[3] == 0x08)
                        {
                            StatusCode = Frame_buffer[i].Data[4];
                            if (Frame_buffer[i].Data[4] == 0)
                            {
                                Frame_buffer.RemoveAt(i);
                                return true;
                            }
                            Frame_buffer.RemoveAt(i);
                            return false;
                        }
                    }
                }
                Delay(1);
            }
            return false;
        }

        /**************************************************************/
        /* COMMAND_TagInventory							0x11              */
        /* 开始循环查询标签 */
        public bool TagInventoryStart(SelectPlan select, int time)
        {
            StatusCode = 0xFF;
            // Only the acknowledgement is awaited, with a fixed 100 rounds whatever the time. Tag
            // reports that arrive afterwards stay in Frame_buffer for TagInfoReceive to collect,
            // or are purged by a later FrameTimeOutClear once older than five seconds.
            if (time < 0) return false;
            if (Connect_Lable == 0) return false;
            int Len = select.Data.Length;
            int buffLength = Len + 14;
            byte[] buff = new byte[buffLength];
            buff[0] = 0xAA; buff[1] = 0x55;
            buff[2] = (byte)(buffLength - 6);
            buff[3] = 0x11;
            buff[5] = (byte)(time & 0xff);
            buff[4] = (byte)((time >> 8) & 0xff);
            buff[6] = select.Bank;
            buff[7] = select.BitAddress[0];
            buff[8] = select.BitAddress[1];
            buff[9] = select.BitAddress[2];
            buff[10] = select.BitAddress[3];
            buff[11] = select.BitLength;
            for (int i = 0; i < Len; i++)
            {
                buff[i + 12] = select.Data[i];
            }
            int checksumIndex = buffLength - 2; buff[checksumIndex] = 0x00;
            for (int i = 2; i < checksumIndex; i++) buff[checksumIndex] ^= buff[i];
            buff[buffLength - 1] = 0x0D;
            DataSend(buff, 0, buff.Length);
            FrameTimeOutClear(5000);
            Delay(10);
            int rounds = 100;
            while (rounds-- > 0)
            {
                if (FrameReceive() > 0)
                {
                    for (int i = 0; i < Frame_buffer.Count; i++)
                    {
                        if (Frame_buffer[i].Data[3] == 0x11)
                        {
                            StatusCode = Frame_buffer[i].Data[4];
                            if (Frame_buffer[i].Data[4] == 0)
                            {
                                Frame_buffer.RemoveAt(i);
                                return true;
                            }
                            else
                            {
                                Frame_buffer.RemoveAt(i);
                                return false;
                            }
                        }
                    }
                }
                Delay(1);
            }
            return false;
        }

        /* COMMAND_TagInventory							0x11            */
        /* 开始循环查询标签 */
        public bool TagInventoryStart(int time)
        {
            // Without a select plan the start frame is eight bytes: length 2, and a checksum over
            // the length, the command and the two time bytes.
            StatusCode = 0xFF;
            if (time < 0) return false;
            if (Connect_Lable == 0) return false;
            byte[] buff = new byte[8];
            buff[0] = 0xAA; buff[1] = 0x55;
            buff[2] = 0x02;
            buff[3] = 0x11;
            buff[5] = (byte)(time & 0xff);
            buff[4] = (byte)((time >> 8) & 0xff);
            buff[6] = 0x00;
            for (int i = 2; i < 6; i++) buff[6] ^= buff[i];
            buff[7] = 0x0D;
            DataSend(buff, 0, buff.Length);
            FrameTimeOutClear(5000);
            System.Threading.Thread.Sleep(10);
            int rounds = 100;
            while (rounds-- > 0)
            {
                if (FrameReceive() > 0)
                {
                    for (int i = 0; i < Frame_buffer.Count; i++)
                    {
                        if (Frame_buffer[i].Data[3] == 0x11)
                        {
                            StatusCode = Frame_buffer[i].Data[4];
                            if (Frame_buffer[i].Data[4] == 0)
                            {
                                Frame_buffer.RemoveAt(i);
                                return true;
                            }
                            else
                            {
                                Frame_buffer.RemoveAt(i);
                                return false;
                            }
                        }
                    }
                }
                System.Threading.Thread.Sleep(1);
            }
            return false;
        }
        /* COMMAND_TagInventory							0x11            */
        /* 开始循环查询标签 */
        public bool TagInventoryStart()
        {
            // Sends the start request with both time bytes zero.
            return TagInventoryStart(0);
        }

        /**************************************************************/
        /* COMMAND_StopImmediately						0x12            */
        /* 停止循环查询标签 */
        public bool TagInventoryStop()
        {
            StatusCode = 0xFF;
            if (Connect_Lable == 0) return false;
            byte[] buff = new byte[8];
            buff[0] = 0xAA; buff[1] = 0x55;
            buff[2] = 0x02;
            buff[3] = 0x12;
            buff[4] = 0x00;
            buff[5] = 0x00;
            // The checksum is written as a constant: the XOR of the bytes at indices 2 to 5, 0x00
            // ^ 0x02 ^ 0x12 ^ 0x00 = 0x10.
            buff[6] = 0x00 ^ 0x02 ^ 0x12 ^ 0x00;
            buff[7] = 0x0D;
            // The stop request is sent up to four times, each followed by up to 1000 rounds of
            // Delay(1), so with no reply at all the call blocks for at least about four seconds.
            for (int j = 0; j < 4; j++)
            {
                DataSend(buff, 0, buff.Length);
                FrameTimeOutClear(5000);
                Delay(10);
                int rounds = 1000;
                while (rounds-- > 0)
                {
                    if (FrameReceive() > 0)
                    {
                        for (int i = 0; i < Frame_buffer.Count; i++)
                        {
                            // Any 0x12 reply clears the whole Frame_buffer, discarding queued tag
                            // reports with it, which also ends the for loop. A failure status
                            // clears it too but does not end the call: waiting and resending go on
                            // until a success or until the four attempts are used up.
                            if (Frame_buffer[i].Data[3] == 0x12)
                            {
                                StatusCode = Frame_buffer[i].Data[4];
                                if (Frame_buffer[i].Data[4] == 0)
                                {
                                    Frame_buffer.Clear();
                                    return true;
                                }
                                else Frame_buffer.Clear();
                            }
                        }
                    }
                    Delay(1);
                }
            }
            return false;
        }

        /***********************************************************/
        /* COMMAND_RFSignal							0x20              */
        /* 设定载波开关 */
        public bool RFsignalStart(int time)
        {
            StatusCode = 0xFF;
            if (time < 0) return false;
            if (Connect_Lable == 0) return false;
            // Nine-byte frame: two time bytes, then flag 0x01. RFsignalStop sends the same command
            // with zero time and flag 0x00, and both wait for a 0x20 reply.
            byte[] buff = new byte[9];
            buff[0] = 0xAA; buff[1] = 0x55;
            buff[2] = 0x03;
            buff[3] = 0x20;
            buff[4] = (byte)((time >> 8) & 0xff);
            buff[5] = (byte)(time & 0xff);
            buff[6] = 0x01;
            buff[7] = 0x00;
            for (int i = 2; i < buff.Length - 2; i++) buff[7] ^= buff[i];
            buff[8] = 0x0D;
            DataSend(buff, 0, buff.Length);
            FrameTimeOutClear(5000);
            Delay(10);
            int rounds = 100;
            while (rounds-- > 0)
            {
                if (FrameReceive() > 0)
                {
                    for (int i = 0; i < Frame_buffer.Count; i++)
                    {
                        if (Frame_buffer[i].Data[3] == 0x20)
                        {
                            StatusCode = Frame_buffer[i].Data[4];
                            if (Frame_buffer[i].Data[4] == 0)
                            {
                                Frame_buffer.RemoveAt(i);
                                return true;
                            }
                            else
                            {
                                Frame_buffer.RemoveAt(i);
                                return false;
                            }
                        }
                    }
                }
                Delay(1);
            }
            return false;
        }
        public bool RFsignalStart()
        {
            // Sends the start request with both time bytes zero.
            return RFsignalStart(0);
        }

        /* COMMAND_RFSignal							0x20              */
        /* 关闭载波 */
        public bool RFsignalStop()
        {
            StatusCode = 0xFF;
            if (Connect_Lable == 0) return false;
            byte[] buff = new byte[9];
            buff[0] = 0xAA; buff[1] = 0x55;
            buff[2] = 0x03;
            buff[3] = 0x20;
            buff[4] = 0x00;
            buff[5] = 0x00;
            buff[6] = 0x00;
            buff[7] = 0x00;
            // With every payload byte zero the checksum comes out as 0x03 ^ 0x20 = 0x23.
            for (int i = 2; i < buff.Length - 2; i++) buff[7] ^= buff[i];
            buff[8] = 0x0D;
            DataSend(buff, 0, buff.Length);
            FrameTimeOutClear(5000);
            Delay(10);
            int rounds = 100;
            while (rounds-- > 0)
            {
                if (FrameReceive() > 0)
                {
                    for (int i = 0; i < Frame_buffer.Count; i++)
                    {
                        if (Frame_buffer[i].Data[3] == 0x20)
                        {
                            StatusCode = Frame_buffer[i].Data[4];
                            if (Frame_buffer[i].Data[4] == 0)
                            {
                                Frame_buffer.RemoveAt(i);
                                return true;
                            }
                            else
                            {
                                Frame_buffer.RemoveAt(i);
                                return false;
                            }
                        }
                    }
                }
                Delay(1);
            }
            return false;
        }

        /**********************************************************/
        /* COMMAND_TagInventoryAndDataRead			        UHF_CMD_TIR_TAGDATA_CONTINUE_INVENTORY  		        0xA1          */
        /* 设定持续询查标签的EPC号的同时返回标签指定地址上的数据信息*/
        public bool TagInventoryAndDataReadStart(byte[] AccessPassword, SelectPlan select, ReadPlan read)
        {
            StatusCode = 0xFF;
            if (Connect_Lable == 0) return false;
            if (AccessPassword.Length != 4) return false;
            int Len1 = select.Data.Length;
            int buffLength = 16 + Len1 + 8;
            byte[] buff = new byte[buffLength];
            int index = 0;
            buff[index++] = 0xAA; buff[index++] = 0x55;
            buff[index++] = (byte)(buffLength - 6);
            buff[index++] = 0xA1;
            // The two time bytes are fixed at zero for this start request; the rest follows the
            // TagRead layout with command 0xA1, and only the acknowledgement is awaited.
            buff[index++] = 0x00;
            buff[index++] = 0x00;
            buff[index++] = AccessPassword[0];
            buff[index++] = AccessPassword[1];
            buff[index++] = AccessPassword[2];
            buff[index++] = AccessPassword[3];
            buff[index++] = select.Bank;
            buff[index++] = select.BitAddress[0];
            buff[index++] = select.BitAddress[1];
            buff[index++] = select.BitAddress[2];
            buff[index++] = select.BitAddress[3];
            buff[index++] = select.BitLength;
            for (int i = 0; i < Len1; i++)
            {
                buff[index++] = select.Data[i];
            }
            buff[index++] = read.Bank;
            buff[index++] = read.WordAddress[0];
            buff[index++] = read.WordAddress[1];
            buff[index++] = read.WordAddress[2];
            buff[index++] = read.WordAddress[3];
            buff[index++] = read.WordLength;
            buff[index] = 0x00;
            for (int i = 2; i < index; i++) buff[index] ^= buff[i];
            index++;
            buff[index] = 0x0D;
            DataSend(buff, 0, buff.Length);
            FrameTimeOutClear(5000);
            System.Threading.Thread.Sleep(10);
            int rounds = 100;
            while (rounds-- > 0)
            {
                if (FrameReceive() > 0)
                {
                    for (int i = 0; i < Frame_buffer.Count; i++)
                    {
                        if (Frame_buffer[i].Data[3] == 0xA1)
                        {
                            StatusCode = Frame_buffer[i].Data[4];
                            if (Frame_buffer[i].Data[4] == 0)
                            {
                                Frame_buffer.RemoveAt(i);
                                return true;
                            }
                            else
                            {
                                Frame_buffer.RemoveAt(i);
                                return false;
                            }
                        }
                    }
                }
                System.Threading.Thread.Sleep(1);
            }
            return false;
        }
        /* COMMAND_TagInventoryAndDataRead			        UHF_CMD_TIR_TAGDATA_CONTINUE_INVENTORY  		        0xA1          */
        /* 设定持续询查标签的EPC号的同时返回标签指定地址上的数据信息*/
        public bool TagInventoryAndDataReadStart(byte[] AccessPassword, ReadPlan read)
        {
            StatusCode = 0xFF;
            if (Connect_Lable == 0) return false;
            if (AccessPassword.Length != 4) return false;
            // Without a select plan the frame is a fixed 18 bytes: ten bytes up to and including
            // the password, six read-plan bytes, checksum and terminator, so the length byte is
            // 12.
            int buffLength = 18;
            byte[] buff = new byte[buffLength];
            int index = 0;
            buff[index++] = 0xAA; buff[index++] = 0x55;
            buff[index++] = (byte)(buffLength - 6);
            buff[index++] = 0xA1;
            buff[index++] = 0x00;
            buff[index++] = 0x00;
            buff[index++] = AccessPassword[0];
            buff[index++] = AccessPassword[1];
            buff[index++] = AccessPassword[2];
            buff[index++] = AccessPassword[3];
            buff[index++] = read.Bank;
            buff[index++] = read.WordAddress[0];
            buff[index++] = read.WordAddress[1];
            buff[index++] = read.WordAddress[2];
            buff[index++] = read.WordAddress[3];
            buff[index++] = read.WordLength;
            buff[index] = 0x00;
            for (int i = 2; i < index; i++) buff[index] ^= buff[i];
            index++;
            buff[index] = 0x0D;
            DataSend(buff, 0, buff.Length);
            FrameTimeOutClear(5000);
            System.Threading.Thread.Sleep(10);
            int rounds = 100;
            while (rounds-- > 0)
            {
                if (FrameReceive() > 0)
                {
                    for (int i = 0; i < Frame_buffer.Count; i++)
                    {
                        if (Frame_buffer[i].Data[3] == 0xA1)
                        {
                            StatusCode = Frame_buffer[i].Data[4];
                            if (Frame_buffer[i].Data[4] == 0)
                            {
                                Frame_buffer.RemoveAt(i);
                                return true;
                            }
                            else
                            {
                                Frame_buffer.RemoveAt(i);
                                return false;
                            }
                        }
                    }
                }
                System.Threading.Thread.Sleep(1);
            }
            return false;
        }

        /* 持续询查 */
        public List<TagInfo> TagTimeSpanInventoryAndDataRead(byte[] AccessPassword, SelectPlan select, ReadPlan read, int time)
        {
            StatusCode = 0xFF;
            List<TagInfo> TagList = new List<TagInfo>(1024);
            if (Connect_Lable == 0) return TagList;
            if (time < 0) return TagList;
            if (AccessPassword.Length != 4) return TagList;
            int Len1 = select.Data.Length;
            int buffLength = 16 + Len1 + 8;
            byte[] buff = new byte[buffLength];
            int index = 0;
            buff[index++] = 0xAA; buff[index++] = 0x55;
            buff[index++] = (byte)(buffLength - 6);
            // Unlike the 0xA1 start request this one carries the real time value, and the method
            // then collects replies itself until time plus 100 ms have passed.
            buff[index++] = 0xA2;
            buff[index++] = (byte)((time >> 8) & 0xff);
            buff[index++] = (byte)(time & 0xff);
            buff[index++] = AccessPassword[0];
            buff[index++] = AccessPassword[1];
            buff[index++] = AccessPassword[2];
            buff[index++] = AccessPassword[3];
            buff[index++] = select.Bank;
            buff[index++] = select.BitAddress[0];
            buff[index++] = select.BitAddress[1];
            buff[index++] = select.BitAddress[2];
            buff[index++] = select.BitAddress[3];
            buff[index++] = select.BitLength;
            for (int i = 0; i < Len1; i++)
            {
                buff[index++] = select.Data[i];
            }
            buff[index++] = read.Bank;
            buff[index++] = read.WordAddress[0];
            buff[index++] = read.WordAddress[1];
            buff[index++] = read.WordAddress[2];
            buff[index++] = read.WordAddress[3];
            buff[index++] = read.WordLength;
            buff[index] = 0x00;
            for (int i = 2; i < index; i++) buff[index] ^= buff[i];
            index++;
            buff[index] = 0x0D;
            DataSend(buff, 0, buff.Length);
            DateTime LastTime = DateTime.Now;
            FrameTimeOutClear(5000);
            Delay(10);
            time += 100;
            int elapsed = 0;
            while (elapsed <= time)
            {
                if (FrameReceive() > 0)
                {
                    for (int i = Frame_buffer.Count - 1; i >= 0; i--)
                    {
                        if (Frame_buffer[i].Data[3] == 0xA2)
                        {
                            StatusCode = Frame_buffer[i].Data[4];
                            // Records here end with a two-byte data length counted in bits, hence
                            // shift 3 both in TagRecordsFit and in the n >>= 3 below.
                            if (Frame_buffer[i].Data[4] == 0 && TagRecordsFit(Frame_buffer[i], 3))
                            {
                                int len = Frame_buffer[i].Data[5];
                                index = 6;
                                for (int j = 0; j < len; j++)
                                {
                                    TagInfo TF = new TagInfo();
                                    TF.Count = Frame_buffer[i].Data[index++];
                                    TF.RSSI = Frame_buffer[i].Data[index++];
                                    if (TF.RSSI > 127) TF.RSSI -= 256;
                                    TF.Antana = Frame_buffer[i].Data[index++];
                                    TF.PC[0] = Frame_buffer[i].Data[index++];
                                    TF.PC[1] = Frame_buffer[i].Data[index++];
                                    int m = (TF.PC[0] >> 3) * 2;
                                    TF.EPC = new byte[m];
                                    for (int k = 0; k < m; k++)
                                    {
                                        TF.EPC[k] = Frame_buffer[i].Data[index++];
                                        TF.EPCstring += TF.EPC[k].ToString("X2");
                                    }
                                    TF.PCstring = TF.PC[0].ToString("X2") + TF.PC[1].ToString("X2");
                                    // The data length is big-endian and counted in bits: 0x00 0x40
                                    // is 64 bits, 8 bytes. Bits beyond whole bytes are dropped by
                                    // the shift, so 12 bits read one byte.
                                    int n = Frame_buffer[i].Data[index++] << 8;
                                    n += Frame_buffer[i].Data[index++];
                                    n >>= 3;
                                    TF.Data = new byte[n];
                                    for (int k = 0; k < n; k++)
                                    {
                                        TF.Data[k] = Frame_buffer[i].Data[index++];
                                    }
                                    TF.Time = Frame_buffer[i].Time;
                                    int found = 0;
                                    // Merging keeps the Data bytes of the first record seen for
                                    // each EPC; later reads of the same tag update only Count,
                                    // RSSI, antenna and Time.
                                    foreach (TagInfo t in TagList)
                                    {
                                        if (t.EPCstring == TF.EPCstring)
                                        {
                                            t.Count += TF.Count;
                                            if (t.RSSI < TF.RSSI) { t.RSSI = TF.RSSI; t.Antana = TF.Antana; }
                                            t.Time = TF.Time;
                                            found = 1; break;
                                        }
                                    }
                                    if (found == 0)
                                    {
                                        TagList.Add(TF);
                                    }
                                }
                                Frame_buffer.RemoveAt(i);
                            }
                            else
                            {
                                // Failed or overrunning 0xA2 frames are removed as well, so they
                                // are not looked at again on later rounds.
                                Frame_buffer.RemoveAt(i);
                            }
                        }
                    }
                }
                Delay(1);
                elapsed = (int)DateTime.Now.Subtract(LastTime).TotalMilliseconds;
            }
            return TagList;
        }
        /* 持续询查 */
        public List<TagInfo> TagTimeSpanInventoryAndDataRead(byte[] AccessPassword, ReadPlan read, int time)
        {
            StatusCode = 0xFF;
            List<TagInfo> TagList = new List<TagInfo>(1024);
            if (Connect_Lable == 0) return TagList;
            if (time < 0) return TagList;
            if (AccessPassword.Length != 4) return TagList;
            // Fixed 18-byte form without a select plan, laid out like the two-argument
            // TagInventoryAndDataReadStart but with command 0xA2 and the time bytes filled in.
            int buffLength = 18;
            byte[] buff = new byte[buffLength];
            int index = 0;
            buff[index++] = 0xAA; buff[index++] = 0x55;
            buff[index++] = (byte)(buffLength - 6);
            buff[index++] = 0xA2;
            buff[index++] = (byte)((time >> 8) & 0xff);
            buff[index++] = (byte)(time & 0xff);
            buff[index++] = AccessPassword[0];
            buff[index++] = AccessPassword[1];
            buff[index++] = AccessPassword[2];
            buff[index++] = AccessPassword[3];
            buff[index++] = read.Bank;
            buff[index++] = read.WordAddress[0];
            buff[index++] = read.WordAddress[1];
            buff[index++] = read.WordAddress[2];
            buff[index++] = read.WordAddress[3];
            buff[index++] = read.WordLength;
            buff[index] = 0x00;
            for (int i = 2; i < index; i++) buff[index] ^= buff[i];
            index++;
            buff[index] = 0x0D;
            DataSend(buff, 0, buff.Length);
            DateTime LastTime = DateTime.Now;
            FrameTimeOutClear(5000);
            Delay(10);
            time += 100;
            int elapsed = 0;
            while (elapsed <= time)
            {
                if (FrameReceive() > 0)
                {
                    for (int i = Frame_buffer.Count - 1; i >= 0; i--)
                    {
                        if (Frame_buffer[i].Data[3] == 0xA2)
                        {
                            StatusCode = Frame_buffer[i].Data[4];
                            if (Frame_buffer[i].Data[4] == 0 && TagRecordsFit(Frame_buffer[i], 3))
                            {
                                int len = Frame_buffer[i].Data[5];
                                index = 6;
                                for (int j = 0; j < len; j++)
                                {
                                    TagInfo TF = new TagInfo();
                                    TF.Count = Frame_buffer[i].Data[index++];
                                    TF.RSSI = Frame_buffer[i].Data[index++];
                                    if (TF.RSSI > 127) TF.RSSI -= 256;
                                    TF.Antana = Frame_buffer[i].Data[index++];
                                    TF.PC[0] = Frame_buffer[i].Data[index++];
                                    TF.PC[1] = Frame_buffer[i].Data[index++];
                                    int m = (TF.PC[0] >> 3) * 2;
                                    TF.EPC = new byte[m];
                                    for (int k = 0; k < m; k++)
                                    {
                                        TF.EPC[k] = Frame_buffer[i].Data[index++];
                                        TF.EPCstring += TF.EPC[k].ToString("X2");
                                    }
                                    TF.PCstring = TF.PC[0].ToString("X2") + TF.PC[1].ToString("X2");
                                    int n = Frame_buffer[i].Data[index++] << 8;
                                    n += Frame_buffer[i].Data[index++];
                                    n >>= 3;
                                    TF.Data = new byte[n];
                                    for (int k = 0; k < n; k++)
                                    {
                                        TF.Data[k] = Frame_buffer[i].Data[index++];
                                    }
                                    TF.Time = Frame_buffer[i].Time;
                                    int found = 0;
                                    foreach (TagInfo t in TagList)
                                    {
                                        if (t.EPCstring == TF.EPCstring)
                                        {
                                            t.Count += TF.Count;
                                            if (t.RSSI < TF.RSSI) { t.RSSI = TF.RSSI; t.Antana = TF.Antana; }
                                            t.Time = TF.Time;
                                            found = 1; break;
                                        }
                                    }
                                    if (found == 0)
                                    {
                                        TagList.Add(TF);
                                    }
                                }
                                Frame_buffer.RemoveAt(i);
                            }
                            else
                            {
                                Frame_buffer.RemoveAt(i);
                            }
                        }
                    }
                }
                Delay(1);
                elapsed = (int)DateTime.Now.Subtract(LastTime).TotalMilliseconds;
            }
            return TagList;
        }


        /*********************************************************************/
        /* COMMAND_TagInventoryAndDataWrite						0xA3          */
        /* 开始循环查询标签同时写指定标签 */
        public bool TagInventoryAndDataWriteStart(byte[] AccessPassword, SelectPlan select, WritePlan write)
        {
            StatusCode = 0xFF;
            if (Connect_Lable == 0) return false;
            if (AccessPassword.Length != 4) return false;
            int Len1 = select.Data.Length;
            int Len2 = write.Data.Length;
            // Same layout as TagWrite, but with command 0xA3 and zero time bytes; only the
            // acknowledgement is awaited.
            int buffLength = 16 + Len1 + 6 + Len2 + 2;
            byte[] buff = new byte[buffLength];
            int index = 0;
            buff[index++] = 0xAA; buff[index++] = 0x55;
            buff[index++] = (byte)(buffLength - 6);
            buff[index++] = 0xA3;
            buff[index++] = 0x00;
            buff[index++] = 0x00;
            buff[index++] = AccessPassword[0];
            buff[index++] = AccessPassword[1];
            buff[index++] = AccessPassword[2];
            buff[index++] = AccessPassword[3];
            buff[index++] = select.Bank;
            buff[index++] = select.BitAddress[0];
            buff[index++] = select.BitAddress[1];
            buff[index++] = select.BitAddress[2];
            buff[index++] = select.BitAddress[3];
            buff[index++] = select.BitLength;
            for (int i = 0; i < Len1; i++)
            {
                buff[index++] = select.Data[i];
            }
            buff[index++] = write.Bank;
            buff[index++] = write.WordAddress[0];
            buff[index++] = write.WordAddress[1];
            buff[index++] = write.WordAddress[2];
            buff[index++] = write.WordAddress[3];
            buff[index++] = write.WordLength;
            for (int i = 0; i < Len2; i++)
            {
                buff[index++] = write.Data[i];
            }
            buff[index] = 0x00;
            for (int i = 2; i < index; i++) buff[index] ^= buff[i];
            index++;
            buff[index] = 0x0D;
            DataSend(buff, 0, buff.Length);
            FrameTimeOutClear(5000);
            System.Threading.Thread.Sleep(10);
            int rounds = 100;
            while (rounds-- > 0)
            {
                if (FrameReceive() > 0)
                {
                    for (int i = 0; i < Frame_buffer.Count; i++)
                    {
                        if (Frame_buffer[i].Data[3] == 0xA3)
                        {
                            StatusCode = Frame_buffer[i].Data[4];
                            if (Frame_buffer[i].Data[4] == 0)
                            {
                                Frame_buffer.RemoveAt(i);
                                return true;
                            }
                            else
                            {
                                Frame_buffer.RemoveAt(i);
                                return false;
                            }
                        }
                    }
                }
                System.Threading.Thread.Sleep(1);
            }
            return false;
        }

        /* COMMAND_TagInventoryAndDataWrite						0xA3          */
        /* 开始循环查询标签同时写指定标签 */
        public bool TagInventoryAndDataWriteStart(byte[] AccessPassword, WritePlan write)
        {
            StatusCode = 0xFF;
            if (Connect_Lable == 0) return false;
            if (AccessPassword.Length != 4) return false;
            int Len2 = write.Data.Length;
            // Without a select plan: ten bytes up to the password, six write-plan bytes, the data,
            // checksum and terminator, so 16 + Len2 + 2 bytes.
            int buffLength = 16 + Len2 + 2;
            byte[] buff = new byte[buffLength];
            int index = 0;
            buff[index++] = 0xAA; buff[index++] = 0x55;
            buff[index++] = (byte)(buffLength - 6);
            buff[index++] = 0xA3;
            buff[index++] = 0x00;
            buff[index++] = 0x00;
            buff[index++] = AccessPassword[0];
            buff[index++] = AccessPassword[1];
            buff[index++] = AccessPassword[2];
            buff[index++] = AccessPassword[3];
            buff[index++] = write.Bank;
            buff[index++] = write.WordAddress[0];
            buff[index++] = write.WordAddress[1];
            buff[index++] = write.WordAddress[2];
            buff[index++] = write.WordAddress[3];
            buff[index++] = write.WordLength;
            for (int i = 0; i < Len2; i++)
            {
                buff[index++] = write.Data[i];
            }
            buff[index] = 0x00;
            for (int i = 2; i < index; i++) buff[index] ^= buff[i];
            index++;
            buff[index] = 0x0D;
            DataSend(buff, 0, buff.Length);
            FrameTimeOutClear(5000);
            System.Threading.Thread.Sleep(10);
            int rounds = 100;
            while (rounds-- > 0)
            {
                if (FrameReceive() > 0)
                {
                    for (int i = 0; i < Frame_buffer.Count; i++)
                    {
                        if (Frame_buffer[i].Data[3] == 0xA3)
                        {
                            StatusCode = Frame_buffer[i].Data[4];
                            if (Frame_buffer[i].Data[4] == 0)
                            {
                                Frame_buffer.RemoveAt(i);
                                return true;
                            }
                            else
                            {
                                Frame_buffer.RemoveAt(i);
                                return false;
                            }
                        }
                    }
                }
                System.Threading.Thread.Sleep(1);
            }
            return false;
        }

        /* 持续询查 */
        public List<TagInfo> TagTimeSpanInventoryAndDataWrite(byte[] AccessPassword, SelectPlan select, WritePlan write, int time)
        {
            StatusCode = 0xFF;
            List<TagInfo> TagList = new List<TagInfo>(1024);
            if (Connect_Lable == 0) return TagList;
            if (time < 0) return TagList;
            if (AccessPassword.Length != 4) return TagList;
            int Len1 = select.Data.Length;
            int Len2 = write.Data.Length;
            int buffLength = 16 + Len1 + 6 + Len2 + 2;
            byte[] buff = new byte[buffLength];
            int index = 0;
            buff[index++] = 0xAA; buff[index++] = 0x55;
            buff[index++] = (byte)(buffLength - 6);
            // Command 0xA4 carries the time like 0xA2, but its reply records have no data-length
            // field, which is why they are checked and parsed with shift -1.
            buff[index++] = 0xA4;
            buff[index++] = (byte)((time >> 8) & 0xff);
            buff[index++] = (byte)(time & 0xff);
            buff[index++] = AccessPassword[0];
            buff[index++] = AccessPassword[1];
            buff[index++] = AccessPassword[2];
            buff[index++] = AccessPassword[3];
            buff[index++] = select.Bank;
            buff[index++] = select.BitAddress[0];
            buff[index++] = select.BitAddress[1];
            buff[index++] = select.BitAddress[2];
            buff[index++] = select.BitAddress[3];
            buff[index++] = select.BitLength;
            for (int i = 0; i < Len1; i++)
            {
                buff[index++] = select.Data[i];
            }
            buff[index++] = write.Bank;
            buff[index++] = write.WordAddress[0];
            buff[index++] = write.WordAddress[1];
            buff[index++] = write.WordAddress[2];
            buff[index++] = write.WordAddress[3];
            buff[index++] = write.WordLength;
            for (int i = 0; i < Len2; i++)
            {
                buff[index++] = write.Data[i];
            }
            buff[index] = 0x00;
            for (int i = 2; i < index; i++) buff[index] ^= buff[i];
            index++;
            buff[index] = 0x0D;
            DataSend(buff, 0, buff.Length);
            DateTime LastTime = DateTime.Now;
            FrameTimeOutClear(5000);
            Delay(10);
            time += 100;
            int elapsed = 0;
            while (elapsed <= time)
            {
                if (FrameReceive() > 0)
                {
                    for (int i = Frame_buffer.Count - 1; i >= 0; i--)
                    {
                        if (Frame_buffer[i].Data[3] == 0xA4)
                        {
                            StatusCode = Frame_buffer[i].Data[4];
                            if (Frame_buffer[i].Data[4] == 0 && TagRecordsFit(Frame_buffer[i], -1))
                            {
                                int len = Frame_buffer[i].Data[5];
                                index = 6;
                                for (int j = 0; j < len; j++)
                                {
                                    TagInfo TF = new TagInfo();
                                    TF.Count = Frame_buffer[i].Data[index++];
                                    TF.RSSI = Frame_buffer[i].Data[index++];
                                    if (TF.RSSI > 127) TF.RSSI -= 256;
                                    TF.Antana = Frame_buffer[i].Data[index++];
                                    TF.PC[0] = Frame_buffer[i].Data[index++];
                                    TF.PC[1] = Frame_buffer[i].Data[index++];
                                    int m = (TF.PC[0] >> 3) * 2;
                                    TF.EPC = new byte[m];
                                    for (int k = 0; k < m; k++)
                                    {
                                        TF.EPC[k] = Frame_buffer[i].Data[index++];
                                        TF.EPCstring += TF.EPC[k].ToString("X2");
                                    }
                                    TF.PCstring = TF.PC[0].ToString("X2") + TF.PC[1].ToString("X2");
                                    TF.Time = Frame_buffer[i].Time;
                                    int found = 0;
                                    foreach (TagInfo t in TagList)
                                    {
                                        if (t.EPCstring == TF.EPCstring)
                                        {
                                            t.Count += TF.Count;
                                            if (t.RSSI < TF.RSSI) { t.RSSI = TF.RSSI; t.Antana = TF.Antana; }
                                            t.Time = TF.Time;
                                            found = 1; break;
                                        }
                                    }
                                    if (found == 0)
                                    {
                                        TagList.Add(TF);
                                    }
                                }
                                Frame_buffer.RemoveAt(i);
                            }
                            else
                            {
                                Frame_buffer.RemoveAt(i);
                            }
                        }
                    }
                }
                Delay(1);
                elapsed = (int)DateTime.Now.Subtract(LastTime).TotalMilliseconds;
            }
            return TagList;
        }
        /* 持续询查 */
        public List<TagInfo> TagTimeSpanInventoryAndDataWrite(byte[] AccessPassword, WritePlan write, int time)
        {
            // Variant without a select plan of the 0xA4 window, building the frame like the
            // two-argument TagInventoryAndDataWriteStart.
            StatusCode = 0xFF;
            List<TagInfo> TagList = new List<TagInfo>(1024);
            if (Connect_Lable == 0) return TagList;
            if (time < 0) return TagList;
            if (AccessPassword.Length != 4) return TagList;
            int Len2 = write.Data.Length;
            int buffLength = 16 + Len2 + 2;
            byte[] buff = new byte[buffLength];
            int index = 0;
            buff[index++] = 0xAA; buff[index++] = 0x55;
            buff[index++] = (byte)(buffLength - 6);
            buff[index++] = 0xA4;
            buff[index++] = (byte)((time >> 8) & 0xff);
            buff[index++] = (byte)(time & 0xff);
            buff[index++] = AccessPassword[0];
            buff[index++] = AccessPassword[1];
            buff[index++] = AccessPassword[2];
            buff[index++] = AccessPassword[3];
            buff[index++] = write.Bank;
            buff[index++] = write.WordAddress[0];
            buff[index++] = write.WordAddress[1];
            buff[index++] = write.WordAddress[2];
            buff[index++] = write.WordAddress[3];
            buff[index++] = write.WordLength;
            for (int i = 0; i < Len2; i++)
            {
                buff[index++] = write.Data[i];
            }
            buff[index] = 0x00;
            for (int i = 2; i < index; i++) buff[index] ^= buff[i];
            index++;
            buff[index] = 0x0D;
            DataSend(buff, 0, buff.Length);
            DateTime LastTime = DateTime.Now;
            FrameTimeOutClear(5000);
            Delay(10);
            time += 100;
            int elapsed = 0;
            while (elapsed <= time)
            {
                if (FrameReceive() > 0)
                {
                    for (int i = Frame_buffer.Count - 1; i >= 0; i--)
                    {
                        if (Frame_buffer[i].Data[3] == 0xA4)
                        {
                            StatusCode = Frame_buffer[i].Data[4];
                            if (Frame_buffer[i].Data[4] == 0 && TagRecordsFit(Frame_buffer[i], -1))
                            {
                                int len = Frame_buffer[i].Data[5];
                                index = 6;
                                for (int j = 0; j < len; j++)
                                {
                                    TagInfo TF = new TagInfo();
                                    TF.Count = Frame_buffer[i].Data[index++];
                                    TF.RSSI = Frame_buffer[i].Data[index++];
                                    if (TF.RSSI > 127) TF.RSSI -= 256;
                                    TF.Antana = Frame_buffer[i].Data[index++];
                                    TF.PC[0] = Frame_buffer[i].Data[index++];
                                    TF.PC[1] = Frame_buffer[i].Data[index++];
                                    int m = (TF.PC[0] >> 3) * 2;
                                    TF.EPC = new byte[m];
                                    for (int k = 0; k < m; k++)
                                    {
                                        TF.EPC[k] = Frame_buffer[i].Data[index++];
                                        TF.EPCstring += TF.EPC[k].ToString("X2");
                                    }
                                    TF.PCstring = TF.PC[0].ToString("X2") + TF.PC[1].ToString("X2");
                                    TF.Time = Frame_buffer[i].Time;
                                    int found = 0;
                                    foreach (TagInfo t in TagList)
                                    {
                                        if (t.EPCstring == TF.EPCstring)
                                        {
                                            t.Count += TF.Count;
                                            if (t.RSSI < TF.RSSI) { t.RSSI = TF.RSSI; t.Antana = TF.Antana; }
                                            t.Time = TF.Time;
                                            found = 1; break;
                                        }
                                    }
                                    if (found == 0)
                                    {
                                        TagList.Add(TF);
                                    }
                                }
                                Frame_buffer.RemoveAt(i);
                            }
                            else
                            {
                                Frame_buffer.RemoveAt(i);
                            }
                        }
                    }
                }
                Delay(1);
                elapsed = (int)DateTime.Now.Subtract(LastTime).TotalMilliseconds;
            }
            return TagList;
        }

        /* 发送数据 */
        private void DataSend(byte[] buffer, int offset, int count)
        {
            // Writes only when the link Connect_Lable names is open; otherwise the bytes are
            // dropped without notice and the caller's wait simply times out. Exceptions from
            // Socket.Send are swallowed by the empty catch, while those from SerialPort.Write
            // reach the caller.
            if (Connect_Lable == 1)
            {
                if (COM.IsOpen) COM.Write(buffer, offset, count);
            }
            if (Connect_Lable == 2)
            {
                if ((ClientSocket != null) && (ClientSocket.Connected))
                {
                    try { ClientSocket.Send(buffer, offset, count, SocketFlags.None); }
                    catch { }
                }
            }
        }

        /*********************************************************************/
        /* 接收标签信息 */
        /* COMMAND_TAG_INVENTORY						0x01          */
        /* COMMAND_TAG_INVENTORY_DATA					0xA1          */
        /* COMMAND_TAG_WRITE							0xA3          */
        public List<TagInfo> TagInfoReceive()
        {
            // Collects tag reports already arriving on the link without sending anything: it
            // parses new bytes, then walks Frame_buffer newest first, turning each 0x01, 0xA3 or
            // 0xA1 frame into a TagInfo and removing it. Duplicate EPCs are not merged. Queued
            // frames are looked at only if at least one new frame arrived during this call.
            StatusCode = 0xFF;
            List<TagInfo> TagList = new List<TagInfo>(1024);
            if (Connect_Lable == 0) return TagList;
            if (FrameReceive() > 0)
            {
                for (int i = Frame_buffer.Count - 1; i >= 0; i--)
                {
                    // At 1024 tags the call returns at once; the frames not yet visited, the older
                    // ones, stay queued for the next call.
                    if (TagList.Count >= 1024) return TagList;
                    if ((Frame_buffer[i].Data[3] == 0x01)|(Frame_buffer[i].Data[3] == 0xA3))
                    {
                        StatusCode = Frame_buffer[i].Data[4];
                        // For 0x01 and 0xA3 the EPC length comes from Data[2] rather than the PC
                        // bits: five fixed bytes (count, RSSI, antenna, two PC bytes) start at
                        // Data[5] and the rest of the payload is EPC, so Data[2] = 17 gives 12 EPC
                        // bytes from Data[10]. The >= 5 test keeps that length from going
                        // negative.
                        if (Frame_buffer[i].Data[4] == 0 && Frame_buffer[i].Data[2] >= 5)
                        {
                            TagInfo TF = new TagInfo();
                            TF.Count = Frame_buffer[i].Data[5];
                            TF.RSSI = Frame_buffer[i].Data[6];
                            if (TF.RSSI > 127) TF.RSSI -= 256;
                            TF.Antana = Frame_buffer[i].Data[7];
                            TF.PC[0] = Frame_buffer[i].Data[8];
                            TF.PC[1] = Frame_buffer[i].Data[9];
                            int j = Frame_buffer[i].Data[2] - 5;
                            byte[] epc = new byte[j];
                            for (int jj = 0; jj < j; jj++)
                            {
                                epc[jj] = Frame_buffer[i].Data[jj + 10];
                                TF.EPCstring += epc[jj].ToString("X2");
                            }
                            TF.EPC = epc;
                            TF.PCstring = TF.PC[0].ToString("X2") + TF.PC[1].ToString("X2");
                            TF.Time = Frame_buffer[i].Time;
                            TagList.Add(TF);
                        }
                        // The frame is removed even when its status was nonzero or it was too
                        // short, so each such frame is handled only once.
                        Frame_buffer.RemoveAt(i);
                    }
                    else if (Frame_buffer[i].Data[3] == 0xA1)
                    {
                        StatusCode = Frame_buffer[i].Data[4];
                        // An 0xA1 record starts at Data[5] because these frames have no tag-count
                        // byte. Shift 3 as for 0xA2: the data-length field counts bits.
                        if (Frame_buffer[i].Data[4] == 0 && TagRecordEnd(Frame_buffer[i], 5, 3) >= 0)
                        {
                            TagInfo TF = new TagInfo();
                            int index = 5;
                            TF.Count = Frame_buffer[i].Data[index++];
                            TF.RSSI = Frame_buffer[i].Data[index++];
                            if (TF.RSSI > 127) TF.RSSI -= 256;
                            TF.Antana = Frame_buffer[i].Data[index++];
                            TF.PC[0] = Frame_buffer[i].Data[index++];
                            TF.PC[1] = Frame_buffer[i].Data[index++];
                            int j = (TF.PC[0] >> 3) * 2;
                            byte[] epc = new byte[j];
                            for (int k = 0; k < j; k++)
                            {
                                epc[k] = Frame_buffer[i].Data[index++];
                                TF.EPCstring += epc[k].ToString("X2");
                            }
                            TF.EPC = epc;
                            TF.PCstring = TF.PC[0].ToString("X2") + TF.PC[1].ToString("X2");
                            // Two big-endian bytes after the EPC give the data length in bits;
                            // 0x00 0x20 is 32 bits, read as 4 data bytes.
                            int dataLength = Frame_buffer[i].Data[index++] << 8;
                            dataLength += Frame_buffer[i].Data[index++];
                            dataLength >>= 3;
                            TF.Data = new byte[dataLength];
                            for (int k = 0; k < dataLength; k++)
                            {
                                TF.Data[k] = Frame_buffer[i].Data[index++];
                            }
                            TF.Time = Frame_buffer[i].Time;
                            TagList.Add(TF);
                        }
                        Frame_buffer.RemoveAt(i);
                    }
                }
            }
            return TagList;
        }

        /******************************************************************/
        /* 数据帧解析 */
        public int FrameReceive()
        {
            // Moves whatever bytes are pending on the current link into Receive_buffer, then cuts
            // as many complete frames as it can off the front. It returns only the number of
            // frames parsed in this call, which the command loops use to decide whether to search
            // Frame_buffer again.
            int FrameReceive_Counter = 0;
            if (Connect_Lable == 0) return FrameReceive_Counter;
            int ByteToRead = 0;
            // Reading at most the free space keeps Receive_buffer at or under 4096 bytes; any
            // excess stays in the port or socket for a later call.
            int freeSpace = 4096 - Receive_buffer.Count;
            if (Connect_Lable == 1)
            {
                ByteToRead = COM.BytesToRead;
            }
            if (Connect_Lable == 2)
            {
                ByteToRead = ClientSocket.Available;
            }
            if (ByteToRead > freeSpace) ByteToRead = freeSpace;//缓存队列超过4096时，截取接受的字节满足4096
            if (ByteToRead == 0) return FrameReceive_Counter;
            byte[] readtemp = new byte[ByteToRead];
            if (Connect_Lable == 1)
            {
                COM.Read(readtemp, 0, ByteToRead);
            }
            if (Connect_Lable == 2)
            {
                ClientSocket.Receive(readtemp, ByteToRead, SocketFlags.None);
            }
            Receive_buffer.AddRange(readtemp);
            // Fewer than six bytes cannot hold a frame, so parsing waits for more; the loop below
            // needs seven, the size of a reply with an empty payload.
            if (Receive_buffer.Count < 6) return FrameReceive_Counter;
            while (Receive_buffer.Count >= 7)
            {
                // Reply frames start with 0xBB 0xDD; anything else at the front is dropped one
                // byte at a time until a header lines up.
                if ((Receive_buffer[0] == 0xBB) && (Receive_buffer[1] == 0xDD))
                {
                    // Total frame length is the length byte plus 7: two header bytes, length,
                    // command, status, Data[2] payload bytes, checksum and terminator. A length
                    // byte of 2 means a 9-byte frame with the checksum at index 7 and 0x0D at
                    // index 8.
                    int Len = Receive_buffer[2] + 7;
                    // An incomplete frame stops parsing but keeps its bytes, so the next call
                    // resumes once the rest has arrived.
                    if (Len > Receive_buffer.Count) return FrameReceive_Counter;//data未接收完整跳出
                    // A wrong terminator means this 0xBB 0xDD was not a real frame start; dropping
                    // only one byte lets a header lying inside the rejected bytes still be found.
                    if (Receive_buffer[Len - 1] != 0x0D) Receive_buffer.RemoveAt(0);
                    else
                    {
                        byte checksum = 0x00;
                        int checksumIndex = Len - 2;
                        // The checksum is the XOR of every byte from the length byte through the
                        // last payload byte, the same rule the requests use.
                        for (int i = 2; i < checksumIndex; i++)
                        {
                            checksum ^= Receive_buffer[i];
                        }
                        if (Receive_buffer[checksumIndex] != checksum) Receive_buffer.RemoveAt(0);
                        else
                        {
                            FrameMessage FM = new FrameMessage();
                            // This timestamp is what FrameTimeOutClear ages against and what the
                            // tag parsers copy into TagInfo.Time.
                            FM.Time = DateTime.Now;
                            for (int i = 0; i < Len; i++)
                            {
                                FM.Data.Add(Receive_buffer[i]);
                            }
                            // Once Frame_buffer holds 4096 frames, further valid frames are
                            // discarded yet still consumed and counted, so a caller may see a
                            // nonzero count with no new frame queued.
                            if (Frame_buffer.Count < 4096) Frame_buffer.Add(FM);
                            Receive_buffer.RemoveRange(0, Len);
                            FrameReceive_Counter++;
                        }
                    }
                }
                else
                {
                    Receive_buffer.RemoveAt(0);
                }
            }
            return FrameReceive_Counter;
        }

        /// <summary>
        /// Drops frames older than MilliSecond and returns how many it removed. Ages are measured
        /// from one timestamp taken on entry, and the index advances only when a frame is kept,
        /// because RemoveAt moves the next frame into the current slot. With 5000, a frame stamped
        /// 6 s ago goes and one stamped 4 s ago stays.
        /// </summary>
        public int FrameTimeOutClear(int MilliSecond)
        {
            int FrameTimeOutClear_Counter = 0;
            DateTime TimeNow = DateTime.Now;
            int Count = Frame_buffer.Count;
            if (Count < 1) return FrameTimeOutClear_Counter;
            int index = 0;
            while (index < Count)
            {
                int age = (int)TimeNow.Subtract(Frame_buffer[index].Time).TotalMilliseconds;

                if (age > MilliSecond)
                {
                    Frame_buffer.RemoveAt(index);
                    Count--;
                    FrameTimeOutClear_Counter++;
                }
                else index++;
            }
            return FrameTimeOutClear_Counter;
        }

        /// <summary>
        /// Returns the index just past one tag record starting at index, or -1 when it would reach
        /// the checksum byte. A record is count, RSSI, antenna and two PC bytes, then an EPC whose
        /// word count is the top five bits of the byte at index + 3, then, when dataLengthShift is
        /// zero or more, a big-endian length shifted right by it and that many data bytes.
        /// </summary>
        private static int TagRecordEnd(FrameMessage frame, int index, int dataLengthShift)
        {
            // limit is the checksum's index, so every record byte must lie below it. From index 6
            // with PC byte 0x30 and no data field the record ends at 6 + 5 + 12 = 23, which needs
            // a frame of at least 25 bytes.
            int limit = frame.Data.Count - 2;
            if (index + 5 > limit) return -1;
            index += 5 + (frame.Data[index + 3] >> 3) * 2;
            if (dataLengthShift >= 0)
            {
                // The two-byte length field must itself fit before it is read; with the field 0x00
                // 0x40 and shift 3, a record whose EPC ends at 23 ends at 23 + 2 + 8 = 33.
                if (index + 2 > limit) return -1;
                index += 2 + (((frame.Data[index] << 8) + frame.Data[index + 1]) >> dataLengthShift);
            }
            return index <= limit ? index : -1;
        }

        /// <summary>
        /// Chains TagRecordEnd over the Data[5] records from index 6 and stops at the first that
        /// does not fit. A count of zero passes, and so does a frame with spare bytes after its
        /// last record; only an overrun fails.
        /// </summary>
        private static bool TagRecordsFit(FrameMessage frame, int dataLengthShift)
        {
            int index = 6;
            for (int j = 0; j < frame.Data[5] && index >= 0; j++)
            {
                index = TagRecordEnd(frame, index, dataLengthShift);
            }
            return index >= 0;
        }

        /// <summary>
        /// Busy-waits on DateTime.Now instead of sleeping, so it keeps a core busy and holds the
        /// thread for at least ms milliseconds; most round counts in this class rest on it. A
        /// change of the system clock during the wait can shorten or stretch it.
        /// </summary>
        public void Delay(int ms)
        {
            DateTime current = System.DateTime.Now;
            while (current.AddMilliseconds(ms) > System.DateTime.Now)
            {
            }
        }

        /// <summary>
        /// Maps a status byte to a fixed name. 0xFF is the value the command methods leave when
        /// nothing usable came back or an argument was rejected, and any code not listed gives
        /// "FAULT_UNIDENTIFIED". The parameter hides the StatusCode field, so the field's value has
        /// to be passed in.
        /// </summary>
        public string StatusCodeTranslate(byte StatusCode)
        {
            switch (StatusCode)
            {
                case 0x00:
                    return "SUCCESS_CODE";
                case 0xFF:
                    return "FAULT_COMMUNICATION OR PARAMETER";
                case 0x10:
                    return "FAULT_MSG_WRONG_NUMBER_OF_DATA";
                case 0x11:
                    return "FAULT_INVALID_OPCODE";
                case 0x12:
                    return "FAULT_UNIMPLEMENTED_OPCODE";
                case 0x13:
                    return "FAULT_MSG_POWER_TOO_HIGH";
                case 0x14:
                    return "FAULT_MSG_INVALID_FREQ_RECEIVED";
                case 0x15:
                    return "FAULT_MSG_INVALID_PARAMETER_VALUE";
                case 0x16:
                    return "FAULT_MSG_POWER_TOO_LOW";
                case 0x17:
                    return "FAULT_MSG_WRONG_NUM_BITS_TO_TX";
                case 0x18:
                    return "FAULT_MSG_TIMEOUT_TOO_LONG";
                case 0x19:
                    return "FAULT_UNIMPLEMENTED_FEATURE";
                case 0x1a:
                    return "FAULT_INVALID_BAUD_RATE";
                case 0x40:
                    return "FAULT_NO_TAGS_FOUND";
                case 0x41:
                    return "FAULT_WRITE_PASSED_LOCK_FAILED";
                case 0x42:
                    return "FAULT_PROTOCOL_NO_DATA_READ";
                case 0x43:
                    return "FAULT_AFE_NOT_ON";
                case 0x44:
                    return "FAULT_PROTOCOL_WRITE_FAILED";
                case 0x45:
                    return "FAULT_NOT_IMPLEMENTED_FOR_THIS_PROTOCOL";
                case 0x46:
                    return "FAULT_PROTOCOL_INVALID_WRITE_DATA";
                case 0x47:
                    return "FAULT_PROTOCOL_INVALID_ADDRESS";
                case 0x48:
                    return "FAULT_GENERAL_TAG_ERROR";
                case 0x49:
                    return "FAULT_DATA_TOO_LARGE";
                case 0x4A:
                    return "FAULT_PROTOCOL_INVALID_KILL_PASSWORD";
                case 0x4B:
                    return "FAULT_TEST_FAILED";
                case 0x4C:
                    return "FAULT_PROTOCOL_KILL_FAILED";
                case 0x4D:
                    return "FAULT_PROTOCOL_BIT_DECODING_FAILED";
                case 0x4E:
                    return "FAULT_PROTOCOL_INVALID_EPC";
                case 0x4F:
                    return "FAULT_PROTOCOL_INVALID_NUM_DATA";
                case 0x51:
                    return "FAULT_GEN2_PROTOCOL_OTHER_ERROR";
                case 0x52:
                    return "FAULT_GEN2_PROTOCOL_MEMORY_OVERRUN_BAD_PC";
                case 0x53:
                    return "FAULT_GEN2_PROTOCOL_MEMORY_LOCKED";
                case 0x54:
                    return "FAULT_GEN2_PROTOCOL_INSUFFICIENT_POWER";
                case 0x55:
                    return "FAULT_GEN2_PROTOCOL_NON_SPECIFIC_ERROR";
                case 0x56:
                    return "FAULT_GEN2_PROTOCOL_UNKNOWN_ERROR";
                case 0x57:
                    return "FAULT_VERIFY_FAILED";
                case 0x70:
                    return "FAULT_AHAL_INVALID_FREQ";
                case 0x71:
                    return "FAULT_AHAL_CHANNEL_OCCUPIED";
                case 0x72:
                    return "FAULT_AHAL_TRANSMITTER_ON";
                case 0x73:
                    return "FAULT_AHAL_ANTENNA_NOT_CONNECTED";
                case 0x74:
                    return "FAULT_AHAL_TEMPERATURE_EXCEED_LIMITS";
                case 0x75:
                    return "FAULT_AHAL_HIGH_RETURN_LOSS";
                case 0x76:
                    return "FAULT_AHAL_PLL_NOT_LOCKED";
                case 0x77:
                    return "FAULT_AHAL_INVALID_ANTENNA_CONFIG";
                case 0x9F:
                    return "FAULT_SYSTEM_UNKNOWN_ERROR";
            }
            return "FAULT_UNIDENTIFIED";
        }

    }
}
