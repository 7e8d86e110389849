using LanneliaCommunication.Core.IMessage;
using System.Net.Sockets;

namespace LanneliaCommunication.Instrument.Temperature
{
    /// <inheritdoc cref="INetMessage"/>
    public class YuDianMessage : NetMessageBase, INetMessage
    {
        /// <inheritdoc/>
        public int ProtocolHeadBytesLength => 10;

        /// <inheritdoc/>
        public int GetContentLengthByHeadBytes( ) => 0;

    }
}
