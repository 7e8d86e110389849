/*
 * Screw unit record that adds angles, screw depths, limit and vertical flags, and two float sample
 * lists, CurveTorque and Lockingprocesscurve, which both start as null.
 */
using CFX;

namespace CFX.Structures.GenericEquipment;

public class ScrewUnitData : GenericUnitData
{
    public int LastAngle { get; set; }
    public float ScrewDepthPre { get; set; }
    public float ScrewDepth { get; set; }
    public int TightenAngle { get; set; }
    public bool ScrewLimit { get; set; }
    public bool ScrewVertical { get; set; }
    public List<float>? CurveTorque { get; set; }
    public List<float>? Lockingprocesscurve { get; set; }
    public float AutomaticcorreCycleTimeion { get; set; }
}
