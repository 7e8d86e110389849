/*
 * Builds the text shown for a Modbus function-code option: a fixed two-digit number for each
 * listed code, then a localized name, with ToString returning the same text for list display.
 * Unlisted codes show their own numeric value padded to two digits plus an Unknown label; a value
 * of 7 gives "07" followed by that label.
 */
using SDM.UI.Foundation.Localization;

namespace Plugin.Platform.Communication.Wpf.ViewModels;

/// <summary>
/// 功能码选项。
/// </summary>
public sealed class FunctionCodeItem
{
    /// <summary>初始化功能码选项。</summary>
    public FunctionCodeItem(ModbusFunctionCode code) => Code = code;

    /// <summary>功能码。</summary>
    public ModbusFunctionCode Code { get; }

    /// <summary>显示文本。</summary>
    public string DisplayText =>
        Code switch
        {
            ModbusFunctionCode.ReadCoil => $"01 {L("ModbusReadCoil", "读线圈")}",
            ModbusFunctionCode.ReadDiscreteInput => $"02 {L("ModbusReadDiscreteInput", "读离散输入")}",
            ModbusFunctionCode.ReadHoldingRegister => $"03 {L("ModbusReadHoldingRegister", "读保持寄存器")}",
            ModbusFunctionCode.ReadInputRegister => $"04 {L("ModbusReadInputRegister", "读输入寄存器")}",
            ModbusFunctionCode.WriteSingleCoil => $"05 {L("ModbusWriteSingleCoil", "写单线圈")}",
            ModbusFunctionCode.WriteSingleRegister => $"06 {L("ModbusWriteSingleRegister", "写单寄存器")}",
            ModbusFunctionCode.WriteMultipleCoils => $"15 {L("ModbusWriteMultipleCoils", "写多线圈")}",
            ModbusFunctionCode.WriteMultipleRegisters => $"16 {L("ModbusWriteMultipleRegisters", "写多寄存器")}",
            _ => $"{(int)Code:D2} {L("Unknown", "未知")}"
        };

    /// <inheritdoc/>
    public override string ToString() => DisplayText;

    /// <summary>
    /// Prefixes each key with "Comm." before lookup, so "ModbusReadCoil" becomes
    /// "Comm.ModbusReadCoil"; the Chinese fallback is passed to Loc.T with it.
    /// </summary>
    private static string L(string key, string fallback)
        => Loc.T($"Comm.{key}", fallback);
}
