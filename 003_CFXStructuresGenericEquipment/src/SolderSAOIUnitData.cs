/*
 * SolderSAOI unit record with no fields beyond the generic unit zone data.
 */
using CFX;

namespace CFX.Structures.GenericEquipment;

public class SolderSAOIUnitData : GenericUnitData
{
}
