/*
 * Frames each EasyNet reply from a two-byte head holding the whole frame length, which tells the
 * receiver how many content bytes remain.
 */
using System;
using LanneliaCommunication.Core;
using LanneliaCommunication.Core.Types;
using LanneliaCommunication.Core.IMessage;

namespace LanneliaCommunication.Profinet.Inovance
{
    /// <summary>
    /// Inovance PLC的消息格式
    /// </summary>
    public class InovanceEasyNetMessage : NetMessageBase, INetMessage
    {
        /// <inheritdoc/>
        public int ProtocolHeadBytesLength => 2;

        /// <inheritdoc/>
        public int GetContentLengthByHeadBytes()
        {
            // On a little-endian host, a head of 16 00 reads as 22 bytes in total; minus the two
            // head bytes already received, that leaves 20 content bytes.
            return BitConverter.ToUInt16(HeadBytes, 0) - 2;
        }
    }
}
