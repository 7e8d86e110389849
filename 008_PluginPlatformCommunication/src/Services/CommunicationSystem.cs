using SDM.Communication.Abstractions;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Platform.Communication.Services
{
    /// <summary>
    /// 通讯系统：插件向平台登记的通讯系统实例。
    /// </summary>
    [Singleton<ICommunicationSystem>]
    public sealed class CommunicationSystem : ICommunicationSystem
    {
    }
}
