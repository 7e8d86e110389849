/*
 * Screw process record that adds product, recipe, a vacuum value held as text, spin and tighten
 * torques and speeds, robot tighten speed and screw height.
 */
using CFX;

namespace CFX.Structures.GenericEquipment;


public class ScrewCommonData : GenericCommonData
{
	public string? ProductName { get; set; }
	public string? RecipeName { get; set; }
	public string? ScrewVacumValue { get; set; }
	public float SpinTorque { get; set; }
	public float TightenTorque { get; set; }
	public float RobotTightenSpeed { get; set; }
    public float SpinSpeed { get; set; }
    public float TightenSpeed { get; set; }
    public int ScrewHeight { get; set; }
    
}
