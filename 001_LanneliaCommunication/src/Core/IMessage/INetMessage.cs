namespace LanneliaCommunication.Core.IMessage
{
    /// <summary>
    /// 一条报文的格式：先读固定长度的报文头，再由报文头算出剩余内容的长度<br />
    /// The form of one message: a head of fixed length is read first, and the head gives the length of the rest
    /// </summary>
    public interface INetMessage
    {
        /// <summary>
        /// 报文头的字节长度<br />
        /// Byte length of the head
        /// </summary>
        int ProtocolHeadBytesLength { get; }

        /// <summary>
        /// 根据 <see cref="HeadBytes"/> 计算剩余内容的长度<br />
        /// The length of the content after the head, from <see cref="HeadBytes"/>
        /// </summary>
        int GetContentLengthByHeadBytes( );

        /// <summary>
        /// 已经接收的报文头<br />
        /// The head bytes received
        /// </summary>
        byte[] HeadBytes { get; set; }
    }
}
