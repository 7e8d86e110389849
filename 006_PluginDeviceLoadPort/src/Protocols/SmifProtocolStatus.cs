using System.Threading;
using Plugin.Device.LoadPort.Cfg;
using SDM.Communication.Protocol;
using SDM.Core.Abstractions;
using SDM.EqpSemi.Models;

namespace Plugin.Device.LoadPort.Protocols;

/// <summary>
/// SMIF 指令执行状态。
/// </summary>
public enum SmifProtocolStatus
{
    /// <summary>
    /// 指令成功。
    /// </summary>
    Ok,

    /// <summary>
    /// 指令被终端拒绝。
    /// </summary>
    Rejected,

    /// <summary>
    /// 等待响应超时。
    /// </summary>
    Timeout,

    /// <summary>
    /// 通讯层失败。
    /// </summary>
    CommunicationError,
}
