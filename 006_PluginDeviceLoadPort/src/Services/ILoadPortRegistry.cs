using System.Collections.Generic;
using SDM.EqpSemi.Devices;

namespace Plugin.Device.LoadPort.Services;

/// <summary>
/// LoadPort 设备注册表，按 DeviceId 解析绑定的 LoadPort 实例。
/// </summary>
public interface ILoadPortRegistry
{
    /// <summary>
    /// 已注册的所有 LoadPort。
    /// </summary>
    IReadOnlyList<ILoadPort> LoadPorts { get; }

    /// <summary>
    /// 按 DeviceId 查找，未找到返回 null。
    /// </summary>
    ILoadPort? Find(string deviceId);

    /// <summary>
    /// 按 DeviceId 查找，未找到抛出异常。
    /// </summary>
    ILoadPort Get(string deviceId);
}
