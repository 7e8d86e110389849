// Stands in for the SDM communication SDK's communication system contract
// (SDM.Communication.Abstractions.ICommunicationSystem), which the communication plug-in registers.
namespace SDM.Communication.Abstractions;

public interface ICommunicationSystem
{
}
