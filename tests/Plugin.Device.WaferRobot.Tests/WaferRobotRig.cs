using Plugin.Device.Tests;
using Plugin.Device.WaferRobot.Services;
using Prism.Ioc;
using JelStandIn = Devices.JelWaferRobot;

namespace Plugin.Device.WaferRobot.Tests;

/// <summary>
/// The wafer robot module wired as the host wires it: a machine file with a simulated robot (SIM)
/// and a JEL robot (JEL) on a JEL stand-in listening on a free port, each with the stations LP1
/// (cassette 1, five slots), LP2 (cassette 2, five slots) and AL1 (no cassette, one slot), the
/// module's registrations, and its runtime participant initialized.
/// </summary>
internal sealed class WaferRobotRig : PluginRig<JelStandIn>
{
    private const string Stations = """
        [ { "StationId": "LP1", "Band": 0, "SlotCount": 5, "CassetteNumber": 1, "MapPoint": 9,
            "UpperPoints": [1, 2, 3, 4], "LowerPoints": [5, 6, 7, 8] },
          { "StationId": "LP2", "Band": 11, "SlotCount": 5, "CassetteNumber": 2, "MapPoint": 19,
            "UpperPoints": [11, 12, 13, 14], "LowerPoints": [15, 16, 17, 18] },
          { "StationId": "AL1", "SlotCount": 1, "UpperPoints": [21, 22, 23, 24], "LowerPoints": [25, 26, 27, 28] } ]
        """;

    private WaferRobotRig(int armCount) : base(new JelStandIn { MoveMs = 0 })
    {
        Device.SetCassette(1, "11111");
        Device.SetCassette(2, "1E000");
        var port = Device.Start();
        Wire($$"""
            { "Device": { "WaferRobot": { "Robots": [
              { "DeviceId": "SIM", "Protocol": "Simulated", "ArmCount": {{armCount}}, "SimActionDelayMs": 5,
                "Stations": {{Stations}} },
              { "DeviceId": "JEL", "Protocol": "JelAscii", "ArmCount": {{armCount}}, "CommandTimeoutMs": 3000,
                "Transport": { "Host": "127.0.0.1", "Port": {{port}} },
                "Jel": { "UnitId": 1, "BandSwitchDelayMs": 0, "PresetDelayMs": 0, "ProgramSettleDelayMs": 0 },
                "Stations": {{Stations}} } ] } } }
            """, new WaferRobotModule());
    }

    public IWaferRobotRegistry Registry => Container.Resolve<IWaferRobotRegistry>();

    public static Task<WaferRobotRig> StartAsync(int armCount = 2) => InitializeAsync(new WaferRobotRig(armCount));
}
