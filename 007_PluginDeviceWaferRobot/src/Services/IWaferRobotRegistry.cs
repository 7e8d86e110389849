/*
 * Exposes all registered wafer robots and looks one up by device id.
 */
using SDM.EqpSemi.Devices;

namespace Plugin.Device.WaferRobot.Services;

public interface IWaferRobotRegistry
{
    IReadOnlyList<IWaferRobot> Robots { get; }
    IWaferRobot Find(string deviceId);
    IWaferRobot Get(string deviceId);
}
