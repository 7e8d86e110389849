/*
 * Checks that CFX process-data classes from the generic-equipment and common-use namespaces
 * survive a Newtonsoft.Json round trip, and that their Version property is the version of the
 * assembly holding the class. Each round-trip test builds a nested object and passes it through
 * RoundTrip, which fails on any difference between the first and second JSON text. It then
 * spot-checks a few fields of the copy.
 */
using CFX.Structures;
using CFX.Structures.CommonUseEquipment;
using CFX.Structures.GenericEquipment;
using Newtonsoft.Json;

namespace CFXStructuresGenericEquipment.Tests;

public class ProcessDataJsonTests
{
	// Serializes, reads back and serializes again: any member written but not read back shows as a difference.
	private static T RoundTrip<T>(T data)
	{
		string json = JsonConvert.SerializeObject(data);
		T back = JsonConvert.DeserializeObject<T>(json)!;
		// Comparing the two JSON texts also catches numbers that lose digits, such as the
		// 17-significant-digit ActualValue 1.2345678901234567 below.
		Assert.Equal(json, JsonConvert.SerializeObject(back));
		return back;
	}

	[Fact]
	public void GenericEquipmentUnitDataRoundTripsThroughJson()
	{
		// The values sit at the edges of the number types: a very small double, 1e-300, and a NaN
		// inside a float list.
		var unit = new ScrewUnitData
		{
			TightenAngle = 275,
			ScrewLimit = true,
			ScrewDepth = 0.1f,
			CurveTorque = new List<float> { 0.35f, 1.7f, float.NaN },
			ZoneData = new List<UnitZoneData>
			{
				new UnitZoneData
				{
					Zone = new UnitZone { StageSequence = 2, StageName = "Tighten", StageType = StageType.Work, ZoneType = "Spindle" },
					Parameters = new List<Parameter> { new Parameter { Key = "Program", Value = "P3" } },
					Readings = new List<UnitReading> { new UnitReading { MeasurementName = "Torque", ActualValue = 1.2345678901234567, ExpectedValue = 1.2, MinAcceptableValue = 1e-300, MaxAcceptableValue = 1.5 } },
					SetPoints = new List<UnitSetPoint> { new UnitSetPoint { Setpoint = 1.2, SetpointType = "Torque", SubZone = "A" } },
				}
			}
		};

		var back = RoundTrip(unit);

		Assert.Equal(1e-300, back.ZoneData![0].Readings![0].MinAcceptableValue);
		Assert.Equal("Spindle", back.ZoneData[0].Zone!.ZoneType);
		Assert.True(float.IsNaN(back.CurveTorque![2]));
	}

	[Fact]
	public void CommonUseProcessDataRoundTripsThroughJson()
	{
		var data = new CommonProcessData
		{
			Lane = 2,
			UnitCount = 4,
			ProductName = "PCB-7",
			RecipeName = "Coat-A",
			Parameters = new List<CommonUseParameter> { new CommonUseParameter { Key = "Speed", Value = "12.5" } },
			Setpoints = new List<CommonUseSetpoint> { new CommonUseSetpoint { Setpoint = 80, SetpointName = "Temp", SubZone = "1" } },
			Readings = new List<CommonUseReading> { new CommonUseReading { ReadingValue = 79.95, ReadingName = "Temp", SubZone = "1" } },
			ZoneData = new List<CommonUseZoneData>
			{
				new CommonUseZoneData
				{
					Zone = new CommonUseZone { StageSequence = 1, StageName = "Oven", StageType = StageType.Buffer, ZoneName = "Oven 1" },
					Readings = new List<CommonUseReading> { new CommonUseReading { ReadingValue = -0.5, ReadingName = "Flow" } },
				}
			}
		};

		var back = RoundTrip(data);

		Assert.Equal("Oven 1", back.ZoneData[0].Zone.ZoneName);
		Assert.Equal(StageType.Buffer, back.ZoneData[0].Zone.StageType);
		Assert.Equal(79.95, back.Readings[0].ReadingValue);
	}

	[Fact]
	public void VersionIsTheVersionOfTheAssemblyHoldingTheClass()
	{
		var data = new CommonProcessData();

		Assert.Equal(typeof(CommonProcessData).Assembly.GetName().Version!.ToString(), data.Version);
		// The serialized text must carry the same value under the key Version; the default
		// formatting writes no spaces, so the plain substring matches.
		Assert.Contains("\"Version\":\"" + data.Version + "\"", JsonConvert.SerializeObject(data));
	}
}
