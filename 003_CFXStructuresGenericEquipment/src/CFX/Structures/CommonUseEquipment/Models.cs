/*
 * Defines the leaf records that zone and process lists hold: single readings, setpoints, key-value
 * parameters and checked unit measurements.
 */
namespace CFX.Structures.CommonUseEquipment
{
	public class CommonUseReading
	{
		public double ReadingValue { get; set; }
		public string ReadingName { get; set; }
		public string SubZone { get; set; }

	}
	public class CommonUseSetpoint
	{
		public double Setpoint { get; set; }
		public string SetpointName { get; set; }
		public string SubZone { get; set; }

	}
	public class CommonUseParameter
	{
		public string Key { get; set; }
		public string Value { get; set; }
	}
	public class CommonUseUnitReading
	{
		public string MeasurementName { get; set; }
		public double ActualValue { get; set; }
		public double ExpectedValue { get; set; }
		/// <summary>
		/// Min and max bound the acceptable range for ActualValue; the class only stores them and
		/// does not compare them.
		/// </summary>
		public double MinAcceptableValue { get; set; }
		public double MaxAcceptableValue { get; set; }
	}
}
