namespace LanneliaCommunication.Core.Pipe
{
    /// <summary>
    /// 一个会话所使用的管道，日志方法用它来指出数据属于哪个连接<br />
    /// The pipe one session uses; the log methods use it to tell which connection data belongs to
    /// </summary>
    public class PipeSession
    {
        /// <summary>
        /// 会话的管道<br />
        /// The pipe of the session
        /// </summary>
        public CommunicationPipe Communication { get; set; }
    }
}
