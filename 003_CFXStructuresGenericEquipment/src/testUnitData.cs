/*
 * Unit record named testUnitData, with no fields beyond the generic unit zone data.
 */
namespace CFX.Structures.GenericEquipment
{
	public class testUnitData: GenericUnitData
	{
	}
}
