/*
 * String names for the two robot protocol kinds, simulated and JEL ASCII.
 */
namespace Plugin.Device.WaferRobot.Cfg;

public static class WaferRobotProtocolKinds
{
    public const string Simulated = "Simulated";
    public const string JelAscii = "JelAscii";
}
