/*
 * Declares PLC session control keyed by channel name: asynchronous connect and disconnect, a
 * connection check, and retrieval of the channel object.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using SDM.Communication.Plc;
using SDM.Plugin;

namespace Plugin.Platform.Communication.Services
{
    public interface IPlcSessionManager
    {
        Task ConnectAsync(string channelName);
        Task DisconnectAsync(string channelName);
        bool IsConnected(string channelName);
        IPlcChannel GetRequiredChannel(string channelName);
    }
}
