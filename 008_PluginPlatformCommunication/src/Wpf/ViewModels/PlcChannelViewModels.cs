/*
 * Declares the enumerations a communication debugging view uses: protocol kind, Modbus data types
 * and function codes, and message direction and display format.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Plugin.Platform.Communication.Models;
using Plugin.Platform.Communication.Services;
using System.Text.Json;

namespace Plugin.Platform.Communication.Wpf.ViewModels;

public enum ProtocolType { Plc, Tcp, Com, ModbusTcp, ModbusRtu }

public enum ModbusDataType
{
    Bool, UInt16, Int16, UInt32, Int32, Float, Double, Hex, String
}

public enum ModbusFunctionCode
{
    /// <summary>
    /// The values equal the standard Modbus function code numbers, so casting to int gives the
    /// code.
    /// </summary>
    ReadCoil = 1, ReadDiscreteInput = 2, ReadHoldingRegister = 3,
    ReadInputRegister = 4, WriteSingleCoil = 5, WriteSingleRegister = 6,
    WriteMultipleCoils = 15, WriteMultipleRegisters = 16
}

public enum CommDebugDirection { System, Send, Receive }
public enum CommDebugFormat { Text, Hex }
