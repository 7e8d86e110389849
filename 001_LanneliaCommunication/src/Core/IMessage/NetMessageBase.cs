namespace LanneliaCommunication.Core.IMessage
{
    /// <summary>
    /// 报文的基类，保存接收到的报文头<br />
    /// Base of the messages: holds the head bytes received
    /// </summary>
    public class NetMessageBase
    {
        /// <inheritdoc cref="INetMessage.HeadBytes"/>
        public byte[] HeadBytes { get; set; }
    }
}
