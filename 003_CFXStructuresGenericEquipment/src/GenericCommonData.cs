/*
 * Shared base of the machine CommonData classes: a record-level parameter list plus per-zone
 * setpoints, readings and parameters, with each list starting as null.
 */
using CFX;

namespace CFX.Structures.GenericEquipment;

public class GenericCommonData : ProcessData
{
	public List<Parameter>? Parameters { get; set; }
	public List<CommonZoneData>? ZoneData { get; set; }
}



/// <summary>
/// Free-form string key-value pair, used at both record and zone level.
/// </summary>
public class Parameter
{
	public string? Key { get; set; }
	public string? Value { get; set; }
}
public class CommonZoneData
{
	public CommonZone? Zone { get; set; }
	public List<CommonSetPoint>? SetPoints { get; set; }
	public List<CommonReading>? Readings { get; set; }
	public List<Parameter>? Parameters { get; set; }


}
/// <summary>
/// Zone identified by the inherited Stage fields plus a zone type string.
/// </summary>
public class CommonZone : Stage
{
	public string? ZoneType { get; set; }
}
public class CommonSetPoint
{
	public double Setpoint { get; set; }
	public string? SetpointType { get; set; }
	public string? SubZone { get; set; }
}
public class CommonReading
{
	public double ReadingValue { get; set; }
	public string? ReadingType { get; set; }
	public string? SubZone { get; set; }
}
