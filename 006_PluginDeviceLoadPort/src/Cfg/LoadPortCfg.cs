using System.Collections.Generic;
using SDM.Communication;
using SDM.Core.Cfg;

namespace Plugin.Device.LoadPort.Cfg;

/// <summary>
/// LoadPort 设备配置，路径 Device:LoadPort。
/// </summary>
[CfgPath("Device:LoadPort")]
public sealed class LoadPortOptions
{
    /// <summary>
    /// LoadPort 设备列表。
    /// </summary>
    public List<LoadPortCfg> LoadPorts { get; set; } = [];
}

/// <summary>
/// 单个 LoadPort 的配置信息。
/// </summary>
public sealed class LoadPortCfg
{
    /// <summary>
    /// 设备 ID，唯一标识。
    /// </summary>
    public string DeviceId { get; set; } = string.Empty;

    /// <summary>
    /// 设备名称。
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// 协议类型，见 <see cref="LoadPortProtocolKinds"/>。
    /// </summary>
    public string Protocol { get; set; } = LoadPortProtocolKinds.Simulated;

    /// <summary>
    /// 本设备载具支持的槽位数。
    /// </summary>
    public int SlotCount { get; set; } = 25;

    /// <summary>
    /// 通讯通道配置（RorzeSmif 协议使用）。
    /// </summary>
    public TransportChannelCfg Transport { get; set; } = new() { Host = "192.168.0.1", Port = 6002 };

    /// <summary>
    /// SMIF 帧配置（RorzeSmif 协议使用）。
    /// </summary>
    public RorzeSmifProtocolCfg Smif { get; set; } = new();

    /// <summary>
    /// 动作命令超时（毫秒）。
    /// </summary>
    public int CommandTimeoutMs { get; set; } = 60000;

    /// <summary>
    /// 仿真动作延迟（毫秒）。
    /// </summary>
    public int SimActionDelayMs { get; set; } = 200;

    /// <summary>
    /// 仿真扫片结果模式串，'1' 为有片，长度建议等于 SlotCount；为空则全槽有片。
    /// </summary>
    public string SimMapPattern { get; set; } = string.Empty;

    /// <summary>
    /// 仿真载具在位时返回的载具 ID。
    /// </summary>
    public string SimCarrierId { get; set; } = "SIM-CST-001";
}

/// <summary>
/// Rorze SMIF 协议帧配置。
/// </summary>
public sealed class RorzeSmifProtocolCfg
{
    /// <summary>
    /// 帧地址，默认 "00"。
    /// </summary>
    public string Address { get; set; } = "00";

    /// <summary>
    /// 装载开盒命令。
    /// </summary>
    public string LoadCommand { get; set; } = "CLDMP";

    /// <summary>
    /// 关盒卸载命令。
    /// </summary>
    public string UnloadCommand { get; set; } = "CUDMP";

    /// <summary>
    /// 原点动作命令。
    /// </summary>
    public string HomeCommand { get; set; } = "ORGSH";

    /// <summary>
    /// 异常复位命令。
    /// </summary>
    public string ResetCommand { get; set; } = "RESET";

    /// <summary>
    /// 动作中止命令。
    /// </summary>
    public string StopCommand { get; set; } = "STOP_";

    /// <summary>
    /// 扫片命令。
    /// </summary>
    public string MapReadCommand { get; set; } = "MAPRD";

    /// <summary>
    /// 状态读取命令。
    /// </summary>
    public string StateCommand { get; set; } = "STATE";

    /// <summary>
    /// 读取载具 ID 命令。
    /// </summary>
    public string CarrierIdCommand { get; set; } = "CSTID";

    /// <summary>
    /// 状态/读取类命令超时（毫秒）。
    /// </summary>
    public int QueryTimeoutMs { get; set; } = 5000;
}

/// <summary>
/// LoadPort 协议类型常量。
/// </summary>
public static class LoadPortProtocolKinds
{
    /// <summary>
    /// 仿真协议，无真实通讯。
    /// </summary>
    public const string Simulated = "Simulated";

    /// <summary>
    /// Rorze SMIF 协议。
    /// </summary>
    public const string RorzeSmif = "RorzeSmif";
}
