using System.Collections.Generic;
using SDM.Communication;
using SDM.Core.Cfg;

namespace Plugin.Device.Aligner.Cfg;

/// <summary>
/// 预对准器（晶圆对中台）插件配置节 <c>Device:Aligner</c>。
/// 多台对中台可在 <see cref="Aligners"/> 列表内逐台配置各自的传输与规格。
/// </summary>
[CfgPath("Device:Aligner")]
public sealed class AlignerOptions
{
    /// <summary>对中台列表。</summary>
    public List<AlignerCfg> Aligners { get; set; } = new();
}

/// <summary>
/// 单台对中台的配置。协议类型：<c>Simulated</c> 为仿真，<c>Jc48</c> 为 JC48 协议。
/// </summary>
public sealed class AlignerCfg
{
    /// <summary>设备运行时 ID。</summary>
    public string DeviceId { get; set; } = string.Empty;

    /// <summary>设备显示名称。</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>协议类型，取自 <see cref="AlignerProtocolKinds"/>。默认 <c>Simulated</c>。</summary>
    public string Protocol { get; set; } = AlignerProtocolKinds.Simulated;

    /// <summary>通信通道配置。</summary>
    public TransportChannelCfg Transport { get; set; } = new()
    {
        Host = "192.168.0.123",
        Port = 10000
    };

    /// <summary>JC48 协议参数。</summary>
    public Jc48ProtocolCfg Jc48 { get; set; } = new();

    /// <summary>动作完成最大等待时间（毫秒）。</summary>
    public int CommandTimeoutMs { get; set; } = 30_000;

    /// <summary>仿真模式下动作延时（毫秒）。</summary>
    public int SimActionDelayMs { get; set; } = 200;
}

/// <summary>
/// JC48 协议参数。
/// </summary>
public sealed class Jc48ProtocolCfg
{
    /// <summary>机台地址。</summary>
    public int UnitId { get; set; } = 2;

    /// <summary>轮询状态的间隔（毫秒）。</summary>
    public int StatusPollIntervalMs { get; set; } = 200;

    /// <summary>等待单条命令回复的超时时间（毫秒）。</summary>
    public int StatusReplyTimeoutMs { get; set; } = 500;

    /// <summary>角度换算的满量程值。</summary>
    public int AngleFullScale { get; set; } = 20000;

    /// <summary>对中前是否先将芯轴移至待校准位。</summary>
    public bool PrepareSpindleBeforeAlign { get; set; } = true;
}

/// <summary>
/// 对中台协议类型取值。
/// </summary>
public static class AlignerProtocolKinds
{
    /// <summary>内置仿真。</summary>
    public const string Simulated = "Simulated";
    /// <summary>JC48 协议。</summary>
    public const string Jc48 = "Jc48";
}
