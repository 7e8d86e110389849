using Plugin.Device.LoadPort.Services;
using Plugin.Device.Tests;
using Prism.Ioc;
using SmifStandIn = Devices.RorzeSmifLoadPort;

namespace Plugin.Device.LoadPort.Tests;

/// <summary>
/// The load port module wired as the host wires it: a machine file with a simulated load port (SIM)
/// and a Rorze SMIF load port (SMIF) on a SMIF stand-in listening on a free port, the module's
/// registrations, and its runtime participant initialized.
/// </summary>
internal sealed class LoadPortRig : PluginRig<SmifStandIn>
{
    private LoadPortRig(bool carrierPresent) : base(new SmifStandIn { CarrierPresent = carrierPresent, MoveMs = 20, MapPattern = "10EW1" })
    {
        var port = Device.Start();
        Wire($$"""
            { "Device": { "LoadPort": { "LoadPorts": [
              { "DeviceId": "SIM", "Protocol": "Simulated", "SlotCount": 5, "SimActionDelayMs": 5,
                "SimMapPattern": "11001", "SimCarrierId": "SIM-CST" },
              { "DeviceId": "SMIF", "Protocol": "RorzeSmif", "SlotCount": 5, "CommandTimeoutMs": 3000,
                "Transport": { "Host": "127.0.0.1", "Port": {{port}} },
                "Smif": { "Address": "07", "QueryTimeoutMs": 2000 } } ] } } }
            """, new LoadPortModule());
    }

    public ILoadPortRegistry Registry => Container.Resolve<ILoadPortRegistry>();

    public static Task<LoadPortRig> StartAsync(bool carrierPresent = true) => InitializeAsync(new LoadPortRig(carrierPresent));
}
