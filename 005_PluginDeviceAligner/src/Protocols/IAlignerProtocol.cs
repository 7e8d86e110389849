namespace Plugin.Device.Aligner.Protocols;

/// <summary>
/// 单次协议调用的结果。
/// </summary>
public sealed record AlignerProtocolResult(bool Success, AlignerProtocolStatus Status, string Detail)
{
    /// <summary>成功结果。</summary>
    public static AlignerProtocolResult Ok(string detail = "OK") => new(true, AlignerProtocolStatus.Ok, detail);

    /// <summary>设备执行错误。</summary>
    public static AlignerProtocolResult DeviceError(string detail) => new(false, AlignerProtocolStatus.DeviceError, detail);

    /// <summary>超时未完成。</summary>
    public static AlignerProtocolResult Timeout(string detail) => new(false, AlignerProtocolStatus.Timeout, detail);

    /// <summary>通信异常。</summary>
    public static AlignerProtocolResult CommunicationError(string detail) => new(false, AlignerProtocolStatus.CommunicationError, detail);
}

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
