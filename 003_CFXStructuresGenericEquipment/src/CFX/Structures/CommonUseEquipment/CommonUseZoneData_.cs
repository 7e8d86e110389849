/*
 * Groups a zone's setpoints, readings and parameters in two shapes; the unit variant holds
 * readings that carry expected values and acceptance limits.
 */
namespace CFX.Structures.CommonUseEquipment
{
	public class CommonUseZoneData 
	{
		public CommonUseZoneData()
		{
		}

		public CommonUseZone Zone { get; set; }
		/// <summary>
		/// No constructor fills these lists, so each one starts as null.
		/// </summary>
		public List<CommonUseSetpoint> Setpoints { get; set; }
		public List<CommonUseReading> Readings { get; set; }
		public List<CommonUseParameter> Parameters { get; set; }
	}
	public class CommonUseUnitZoneData
	{
		public CommonUseUnitZoneData()
		{
		}

		public CommonUseZone Zone { get; set; }
		public List<CommonUseParameter> Parameters { get; set; }
		public List<CommonUseUnitReading> Readings { get; set; }
		public List<CommonUseSetpoint> Setpoints { get; set; }
	}
}
