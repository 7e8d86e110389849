namespace LanneliaCommunication.Core.IMessage
{
    /// <summary>
    /// 以指定的结束字符判断一条报文的完整性，例如 CR LF；每次接收一行，后续的数据留给下一次接收<br />
    /// A message that ends with the given end characters, such as CR LF: each receive gets one line, and what
    /// follows is kept for the next receive
    /// </summary>
    public class SpecifiedCharacterMessage : NetMessageBase, INetMessage
    {
        private readonly byte[] endCode;

        /// <summary>
        /// 使用一个结束字符<br />
        /// End with one character
        /// </summary>
        public SpecifiedCharacterMessage( byte endCode ) => this.endCode = new byte[] { endCode };

        /// <summary>
        /// 使用两个结束字符，例如 13, 10<br />
        /// End with two characters, such as 13, 10
        /// </summary>
        public SpecifiedCharacterMessage( byte endCode1, byte endCode2 ) => endCode = new byte[] { endCode1, endCode2 };

        /// <summary>
        /// 没有固定的报文头，为 -1<br />
        /// There is no fixed head: -1
        /// </summary>
        public int ProtocolHeadBytesLength => -1;

        /// <inheritdoc/>
        public int GetContentLengthByHeadBytes( ) => 0;

        /// <summary>
        /// 在已接收的数据中查找结束字符，返回包含结束字符的报文长度，没有找到返回 -1<br />
        /// Find the end characters in the data received: the length of the message including them, or -1
        /// </summary>
        public int GetMessageLength( byte[] buffer, int count )
        {
            for (int i = 0; i + endCode.Length <= count; i++)
            {
                bool match = true;
                for (int j = 0; j < endCode.Length; j++)
                {
                    if (buffer[i + j] != endCode[j]) { match = false; break; }
                }
                if (match) return i + endCode.Length;
            }
            return -1;
        }
    }
}
