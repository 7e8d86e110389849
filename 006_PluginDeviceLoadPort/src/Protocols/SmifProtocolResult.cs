/*
 * Pairs a status with detail text; Success is true only for the Ok status.
 */
namespace Plugin.Device.LoadPort.Protocols;

/// <summary>SMIF 指令/查询的协议层结果。</summary>
public sealed record SmifProtocolResult(SmifProtocolStatus Status, string Detail = "")
{
    public bool Success => Status == SmifProtocolStatus.Ok;

    public static SmifProtocolResult Ok(string detail = "") => new(SmifProtocolStatus.Ok, detail);
}
