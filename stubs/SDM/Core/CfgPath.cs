// Stands in for the SDM SDK's configuration path attribute (SDM.Core.Cfg.CfgPathAttribute).
namespace SDM.Core.Cfg;

/// <summary>Names the machine definition section an options class is read from, e.g. "Device:Aligner".</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class CfgPathAttribute : Attribute
{
    public CfgPathAttribute(string path) => Path = path;

    public string Path { get; }
}
