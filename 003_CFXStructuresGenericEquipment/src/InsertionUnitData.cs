/*
 * Insertion unit record that adds a single FeederCT value to the zone data.
 */
using CFX;

namespace CFX.Structures.GenericEquipment;

public class InsertionUnitData : GenericUnitData
{
	public double FeederCT { get; set; }
}
