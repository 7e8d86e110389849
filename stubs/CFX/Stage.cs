// Stands in for CFX.Structures.Stage of the IPC CFX SDK (not served here): the fields that place a
// zone of a machine, its sequence number, name and kind.
namespace CFX.Structures
{
	public class Stage
	{
		public Stage()
		{
		}

		public int StageSequence { get; set; }
		public string? StageName { get; set; }
		public StageType StageType { get; set; }
	}

	public enum StageType
	{
		Work,
		Buffer,
		Inspection
	}
}
