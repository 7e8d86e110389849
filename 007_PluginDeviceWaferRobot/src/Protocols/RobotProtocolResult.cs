/*
 * Pairs a protocol status with the raw reply; Success is true only for Ok.
 */
using SDM.EqpSemi.Models;

namespace Plugin.Device.WaferRobot.Protocols;

public sealed record RobotProtocolResult(RobotProtocolStatus Status, string Raw = "")
{
    public bool Success => Status == RobotProtocolStatus.Ok;
    public static RobotProtocolResult Ok(string raw = "") => new(RobotProtocolStatus.Ok, raw);
}
