/*
 * Unit-level counterpart of CommonProcessData whose readings carry expected values and acceptance
 * limits, both at top level and per zone.
 */
namespace CFX.Structures.CommonUseEquipment;

public class UnitProcessData : ProcessData
{
    public List<CommonUseUnitZoneData> ZoneData { get; set; }
    public List<CommonUseParameter> Parameters { get; set; }
    public List<CommonUseUnitReading> Readings { get; set; }
    public List<CommonUseSetpoint> Setpoints { get; set; }

    public UnitProcessData() : base()
    {

    }
}
