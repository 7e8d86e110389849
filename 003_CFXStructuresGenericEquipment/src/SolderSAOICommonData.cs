/*
 * SolderSAOI process record: generic zone data plus product and recipe names.
 */
using CFX;

namespace CFX.Structures.GenericEquipment;


public class SolderSAOICommonData : GenericCommonData
{
	public string? ProductName { get; set; }
	public string? RecipeName { get; set; }
}
