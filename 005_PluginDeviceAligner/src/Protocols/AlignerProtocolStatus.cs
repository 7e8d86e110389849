namespace Plugin.Device.Aligner.Protocols;

/// <summary>
/// 协议执行状态枚举。
/// </summary>
public enum AlignerProtocolStatus
{
    /// <summary>成功。</summary>
    Ok = 0,

    /// <summary>设备执行错误。</summary>
    DeviceError = 1,

    /// <summary>超时。</summary>
    Timeout = 2,

    /// <summary>通信异常。</summary>
    CommunicationError = 3
}
