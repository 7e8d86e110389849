using Devices;
using Plugin.Device.Tests;

namespace Plugin.Device.Aligner.Tests;

/// <summary>
/// The aligner module wired as the host wires it: a machine file with a simulated aligner (SIM) and a
/// JC48 aligner (JC) on a JC48 stand-in listening on a free port, the module's registrations, and its
/// runtime participant initialized.
/// </summary>
internal sealed class AlignerRig : PluginRig<Jc48Aligner>
{
    private AlignerRig(bool waferOnStage, string jcProtocol) : base(new Jc48Aligner { WaferOnStage = waferOnStage, MotionMs = 30 })
    {
        var port = Device.StartTcp();
        Wire($$"""
            { "Device": { "Aligner": { "Aligners": [
              { "DeviceId": "SIM", "Protocol": "Simulated", "SimActionDelayMs": 5 },
              { "DeviceId": "JC", "Protocol": "{{jcProtocol}}", "CommandTimeoutMs": 3000,
                "Transport": { "Host": "127.0.0.1", "Port": {{port}} },
                "Jc48": { "UnitId": 2, "StatusPollIntervalMs": 10, "StatusReplyTimeoutMs": 500 } } ] } } }
            """, new AlignerModule());
    }

    public static Task<AlignerRig> StartAsync(bool waferOnStage = true, string jcProtocol = "Jc48") =>
        InitializeAsync(new AlignerRig(waferOnStage, jcProtocol));
}
