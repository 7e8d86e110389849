/*
 * Depaneller unit record that adds cutting cycle time and cutter current value.
 */
using CFX;

namespace CFX.Structures.GenericEquipment;


public class DepanellerUnitData : GenericUnitData
{
	public float CuttingCycleTime { get; set; }
	public float CutterCurrentValue { get; set; }

}
