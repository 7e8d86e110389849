/*
 * Holds one process-data record: lane, unit count, product and recipe names, plus lists of
 * parameters, zone data, setpoints and readings.
 */
using CFX;
using CFX.Structures.GenericEquipment;
using System.Reflection;

namespace CFX.Structures.CommonUseEquipment;

public class CommonProcessData : ProcessData
{
    public CommonProcessData() : base()
    {
    }

    public int Lane { get; set; }
    public int UnitCount { get; set; }
    public string Version { get { return version.ToString(); } }
    public string ProductName { get; set; }
    public string RecipeName { get; set; }

    public List<CommonUseParameter> Parameters { get; set; }
    public List<CommonUseZoneData> ZoneData { get; set; }
    public List<CommonUseSetpoint> Setpoints { get; set; }
    public List<CommonUseReading> Readings { get; set; }

    /// <summary>
    /// Read once per instance, when it is constructed, from the assembly that contains this class;
    /// Version only exposes it as text.
    /// </summary>
    private Version version = Assembly.GetExecutingAssembly().GetName().Version;
}
