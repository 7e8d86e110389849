/*
 * Result codes a robot protocol exchange can report; default value is Ok.
 */
namespace Plugin.Device.WaferRobot.Protocols;

public enum RobotProtocolStatus
{
    Ok,
    VacError,
    Timeout,
    MalformedResponse,
    CommunicationError,
}
