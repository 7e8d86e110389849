using LanneliaCommunication.Core.Pipe;

namespace LanneliaCommunication.Core
{
    /// <summary>
    /// 一个客户端会话的上下文信息<br />
    /// The context of one client session
    /// </summary>
    public interface ISessionContext
    {
        /// <summary>
        /// 会话的数据管道<br />
        /// The pipe of the session
        /// </summary>
        PipeTcpNet Session { get; set; }

        /// <summary>
        /// 登录的用户名<br />
        /// The user name logged in
        /// </summary>
        string UserName { get; set; }

        /// <summary>
        /// 用户自定义的对象<br />
        /// An object of the user's
        /// </summary>
        object Tag { get; set; }

        /// <summary>
        /// 客户端的标识<br />
        /// The client's id
        /// </summary>
        string ClientId { get; set; }
    }
}
