// Stands in for CFX.Structures.ProcessData of the IPC CFX SDK (not served here): the base of the
// process data an equipment reports.
namespace CFX.Structures
{
	public class ProcessData
	{
		public ProcessData()
		{
		}
	}
}
