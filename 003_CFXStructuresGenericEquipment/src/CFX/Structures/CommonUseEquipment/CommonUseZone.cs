/*
 * Adds a zone name to the fields inherited from Stage.
 */
namespace CFX.Structures.CommonUseEquipment
{
	public class CommonUseZone:Stage
	{
		public CommonUseZone() { }
		public string ZoneName { get; set; }
	}
}
