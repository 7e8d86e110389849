/*
 * Depaneller process record that adds product, recipe and machine settings such as speeds, air
 * pressure, cutter height and spindle RPM to generic data.
 */
using CFX;

namespace CFX.Structures.GenericEquipment;

public class DepanellerCommonData : GenericCommonData
{
	public string? ProductName { get; set; }
	public string? RecipeName { get; set; }
	public int MovementSpeed { get; set; }
	public bool AirPressure { get; set; }
	public int CuttingSpeed { get; set; }
	public float CuttingMileage { get; set; }
	public int CutterSeCycleTimeion { get; set; }
	public int CutterHeight { get; set; }
	public int SpindleRPM { get; set; }

}
