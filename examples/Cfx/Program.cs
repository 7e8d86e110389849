/*
 * Builds a CFX coating record and a common process record from five command-line words, putting
 * the same product, recipe, zone, setpoint and reading into each, and prints both as indented
 * JSON. Each record is then read back with Newtonsoft and written again, so the output shows
 * whether the structure survives a round trip. The top-level statements give the exit code: 1 for
 * too few words, 0 after printing.
 */
using System.Globalization;
using CFX.Structures;
using CFX.Structures.CommonUseEquipment;
using CFX.Structures.GenericEquipment;
using Newtonsoft.Json;

if (args.Length < 5)
{
	Console.Error.WriteLine("usage: Cfx <product> <recipe> <zone> <setpoint> <reading>");
	return 1;
}
string product = args[0], recipe = args[1], zone = args[2];
// Invariant culture makes "180.5" parse the same on any locale; text that is not a number throws
// and ends the program.
double setpoint = double.Parse(args[3], CultureInfo.InvariantCulture);
double reading = double.Parse(args[4], CultureInfo.InvariantCulture);

var coating = new CoatingCommonData
{
	ProductName = product,
	RecipeName = recipe,
	Parameters = new List<Parameter> { new Parameter { Key = "Recipe", Value = recipe } },
	ZoneData = new List<CommonZoneData>
	{
		new CommonZoneData
		{
			Zone = new CommonZone { StageSequence = 1, StageName = zone, StageType = StageType.Work, ZoneType = "Coating" },
			SetPoints = new List<CommonSetPoint> { new CommonSetPoint { Setpoint = setpoint, SetpointType = "Temperature" } },
			Readings = new List<CommonReading> { new CommonReading { ReadingValue = reading, ReadingType = "Temperature" } },
		}
	}
};

var common = new CommonProcessData
{
	Lane = 1,
	UnitCount = 1,
	ProductName = product,
	RecipeName = recipe,
	ZoneData = new List<CommonUseZoneData>
	{
		new CommonUseZoneData
		{
			Zone = new CommonUseZone { StageSequence = 1, StageName = zone, ZoneName = zone },
			Setpoints = new List<CommonUseSetpoint> { new CommonUseSetpoint { Setpoint = setpoint, SetpointName = "Temperature" } },
			Readings = new List<CommonUseReading> { new CommonUseReading { ReadingValue = reading, ReadingName = "Temperature" } },
		}
	}
};

Print(coating);
Print(common);
return 0;

static void Print<T>(T data)
{
	string json = JsonConvert.SerializeObject(data, Formatting.Indented);
	// The check compares serialized text, so a property that is dropped or changed on reading
	// back, or that comes out in a different order, prints "differs".
	string again = JsonConvert.SerializeObject(JsonConvert.DeserializeObject<T>(json), Formatting.Indented);
	Console.WriteLine(typeof(T).Name + ":");
	Console.WriteLine(json);
	Console.WriteLine("read back: " + (json == again ? "same" : "differs"));
}
