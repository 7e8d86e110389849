/*
 * Declares the command set for driving a wafer robot over an ASCII line transport; no transport is
 * held, so the caller passes one on every call.
 */
using SDM.Communication.Protocol;
using SDM.EqpSemi.Models;
using Plugin.Device.WaferRobot.Cfg;

namespace Plugin.Device.WaferRobot.Protocols;

public interface IWaferRobotProtocol
{
    Task<RobotProtocolResult> HomeAsync(AsciiLineTransport transport, int speedPercent, CancellationToken ct);
    /// <summary>
    /// Pick and place both name the target by station configuration, slot number and arm.
    /// </summary>
    Task<RobotProtocolResult> PickAsync(AsciiLineTransport transport, RobotStationCfg station, int slotNumber, RobotArm arm,
        CancellationToken ct);
    Task<RobotProtocolResult> PlaceAsync(AsciiLineTransport transport, RobotStationCfg station, int slotNumber, RobotArm arm,
        CancellationToken ct);
    /// <summary>
    /// Mapping yields a SlotMap instead of a RobotProtocolResult.
    /// </summary>
    Task<SlotMap> MapAsync(AsciiLineTransport transport, RobotStationCfg station, CancellationToken ct);
    Task<RobotProtocolResult> MoveToStationAsync(AsciiLineTransport transport, RobotStationCfg station, RobotArm arm, CancellationToken ct);
    Task StopAsync(AsciiLineTransport transport, CancellationToken ct);
    /// <summary>
    /// Unlike the other commands, only a true or false outcome is reported here.
    /// </summary>
    Task<bool> ClearErrorAsync(AsciiLineTransport transport, CancellationToken ct);
}
