/*
 * Process record named test: generic zone data plus product and recipe names.
 */
namespace CFX.Structures.GenericEquipment
{
	public class test : GenericCommonData
	{
		public test()
		{
		}

		public string? ProductName { get; set; }
		public string? RecipeName { get; set; }

	}
}
