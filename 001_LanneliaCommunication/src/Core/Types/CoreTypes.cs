// The namespace the Inovance files import. None of its types is used by the files in this library.
namespace LanneliaCommunication.Core.Types
{
}
