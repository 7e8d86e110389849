// Stands in for the SDM platform SDK's Modbus capability of a channel (SDM.Communication.Modbus): the
// raw and typed register reads and writes the comm service asks a Modbus channel for.
namespace SDM.Communication.Modbus;

public interface IModbusChannel
{
    /// <summary>Reads <paramref name="length"/> registers ("x=4;" input registers, "s=2;" station) as raw bytes.</summary>
    byte[] ReadModbus(string address, int length);

    /// <summary>Writes raw register bytes (function 16, or 6 for one register at an "x=6;" address).</summary>
    void WriteModbus(string address, byte[] value);

    /// <summary>Reads <paramref name="length"/> values of the named type (Bool, Int16, UInt16, Int32, UInt32, Float, Double, String).</summary>
    object? ReadTyped(string address, string dataType, int length);

    /// <summary>Writes a value, an array, or comma-separated text of the named type.</summary>
    void WriteTyped(string address, string dataType, object? rawValue);
}
