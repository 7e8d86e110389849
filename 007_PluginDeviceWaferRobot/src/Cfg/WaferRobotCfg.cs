using System.Collections.Generic;
using SDM.Communication;
using SDM.Core.Cfg;

namespace Plugin.Device.WaferRobot.Cfg;

/// <summary>
/// Wafer 搬送机械手插件配置。
/// 配置前缀：Device:WaferRobot
/// </summary>
[CfgPath("Device:WaferRobot")]
public sealed class WaferRobotOptions
{
    /// <summary>机械手设备列表。</summary>
    public List<WaferRobotCfg> Robots { get; set; } = new();
}

/// <summary>
/// 单台 Wafer 搬送机械手配置。
/// </summary>
public sealed class WaferRobotCfg
{
    /// <summary>设备唯一标识（如 WAFER_TR）。</summary>
    public string DeviceId { get; set; } = string.Empty;

    /// <summary>显示名称。</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>协议类型：TCP / Serial / Simulated。</summary>
    public string Protocol { get; set; } = "Simulated";

    /// <summary>手臂数量（1=单臂 / 2=双臂）。</summary>
    public int ArmCount { get; set; } = 2;

    /// <summary>默认速度百分比。</summary>
    public int DefaultSpeedPercent { get; set; } = 20;

    /// <summary>命令超时（毫秒）。</summary>
    public int CommandTimeoutMs { get; set; } = 90000;

    /// <summary>传输通道配置（TCP 为 Host+Port；Simulated 忽略）。</summary>
    public TransportChannelCfg Transport { get; set; } = new() { Host = "127.0.0.1", Port = 5000 };

    /// <summary>JEL-2214 协议配置。</summary>
    public JelProtocolCfg Jel { get; set; } = new();

    /// <summary>工位配置列表。</summary>
    public List<RobotStationCfg> Stations { get; set; } = new();

    /// <summary>仿真模式下动作耗时（毫秒）。</summary>
    public int SimActionDelayMs { get; set; } = 200;
}

/// <summary>
/// JEL-2214 协议配置（TCP/Serial 程序协议）。
/// </summary>
public sealed class JelProtocolCfg
{
    /// <summary>JEL 通讯地址（0-15）。</summary>
    public int UnitId { get; set; } = 1;

    /// <summary>机械手程序行号。</summary>
    public string ProgramLine { get; set; } = "19";

    /// <summary>切换上下臂 +A 脉冲间隔（毫秒）。</summary>
    public int BandSwitchDelayMs { get; set; } = 300;

    /// <summary>Up/Low 预设下达间隔（毫秒）。</summary>
    public int PresetDelayMs { get; set; } = 30;

    /// <summary>程序命令生效等待间隔（毫秒）。</summary>
    public int ProgramSettleDelayMs { get; set; } = 500;

    /// <summary>清除模式间隔（毫秒）。</summary>
    public int ClearErrorDelayMs { get; set; } = 1000;

    /// <summary>回零命令模板。</summary>
    public string HomeTemplate { get; set; } = "//MP40//11/13//12/14//SP{speed}//!M OK//!E//";

    /// <summary>上臂 Pick/Place 发送宏。</summary>
    public JelArmProfile UpperArm { get; set; } = JelArmProfile.CreateUpperDefault();

    /// <summary>下臂 Pick/Place 发送宏。</summary>
    public JelArmProfile LowerArm { get; set; } = JelArmProfile.CreateLowerDefault();
}
