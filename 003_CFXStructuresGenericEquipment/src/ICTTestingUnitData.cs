/*
 * ICT testing unit record that adds press pressure, air source pressure, cycle time and pass and
 * fail quantities.
 */
using CFX;

namespace CFX.Structures.GenericEquipment;

public class ICTTestingUnitData : GenericUnitData
{
	public int ServoPressDownPressure { get; set; }
	public int AirSourcePressure { get; set; }
	public int CycleTime { get; set; }
	public int FailQty { get; set; }
	public int PassQty { get; set; }


}
