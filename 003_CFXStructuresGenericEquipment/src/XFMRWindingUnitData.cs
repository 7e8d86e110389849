/*
 * XFMRWinding unit record with no fields beyond the generic unit zone data.
 */
namespace CFX.Structures.GenericEquipment
{
    public class XFMRWindingUnitData: GenericUnitData
    {
    }
}
