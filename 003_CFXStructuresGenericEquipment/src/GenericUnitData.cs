/*
 * Shared base of the machine UnitData classes: a list of zones, each with parameters, setpoints
 * and readings measured against expected values and limits.
 */
using CFX;

namespace CFX.Structures.GenericEquipment;

public class GenericUnitData : ProcessData
{
	/// <summary>
	/// Starts as null, so a list must be assigned before zones are added.
	/// </summary>
	public List<UnitZoneData>? ZoneData { get; set; }
}

public class UnitZoneData
{
	public UnitZone? Zone { get; set; }
    public List<Parameter>? Parameters { get; set; }
    public List<UnitReading>? Readings { get; set; }
    public List<UnitSetPoint>? SetPoints { get; set; }
}

public class UnitSetPoint
{
    public double Setpoint { get; set; }
    public string? SetpointType { get; set; }
    public string? SubZone { get; set; }

}
public class UnitZone : Stage
{
    public string? ZoneType { get; set; }
}
public class UnitReading
{
    /// <summary>
    /// Identifies which measurement the actual, expected, min and max values belong to.
    /// </summary>
    public string? MeasurementName { get; set; }
    public double ActualValue { get; set; }
    public double ExpectedValue { get; set; }
    public double MinAcceptableValue { get; set; }
    public double MaxAcceptableValue { get; set; }


}
