/*
 * ThermalPasteCoating process record: generic zone data plus product and recipe names.
 */
namespace CFX.Structures.GenericEquipment
{
	public class ThermalPasteCoatingCommonData : GenericCommonData
	{
		public string? ProductName { get; set; }
		public string? RecipeName { get; set; }

	}
}
