/*
 * ICT testing process record that adds product, recipe, and the servo press target position and
 * down speed.
 */
using CFX;

namespace CFX.Structures.GenericEquipment;

public class ICTTestingCommonData : GenericCommonData
{
	public string? ProductName { get; set; }
	public string? RecipeName { get; set; }
	public float ServoPressUnderTargetTestPosition { get; set; }
	public float ServoPressDownSpeed { get; set; }

}
