/*
 * Runs a Modbus RTU debug console. ConnectAsync builds a ModbusRtuClient from the port fields.
 * ReadAsync and WriteAsync check the text inputs, switch on the selected function code (and, for
 * read code 03, on the data type), and run the client call through the Try*Async helpers. Those
 * helpers turn exceptions into result objects, so each outcome becomes one entry appended through
 * AddDebugEntry. Reads and writes share the _modbusRtu client and the IsConnected flag, so they
 * report "not connected" until a connect succeeds. All user-facing text goes through L, which
 * looks up "Comm."-prefixed keys with a built-in fallback.
 */
using System.Collections.ObjectModel;
using System.Linq;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;


using SDM.Communication.Modbus;
using SDM.Core.Abstractions;
using SDM.Core.Security;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Platform.Communication.Wpf.ViewModels;




public partial class ModbusRtuDebugViewModel : DebugConsoleViewModelBase<CommDebugEntryViewModel>
{
    /// <summary>
    /// Used only inside catch blocks, to record the exception behind a connect, disconnect, read or
    /// write failure.
    /// </summary>
    private readonly ILogService _logger;
    /// <summary>
    /// Filled in a fixed order by InitializeFunctionCodeItems; the constructor picks the default
    /// item by index, so reordering the Add calls changes the default.
    /// </summary>
    private readonly ObservableCollection<FunctionCodeItem> _readFunctionCodeItems = new();
    private readonly ObservableCollection<FunctionCodeItem> _writeFunctionCodeItems = new();
    /// <summary>
    /// Null until the first ConnectAsync. Each connect replaces it, and DisconnectAsync disposes it
    /// and sets it back to null.
    /// </summary>
    private ModbusRtuClient? _modbusRtu;

    [ObservableProperty]
    private string _portName = "COM1";

    [ObservableProperty]
    private int _baudRate = 9600;

    [ObservableProperty]
    private int _slaveId = 1;

    /// <summary>
    /// Kept as text because the 03, 04, 15 and 16 branches pass it unchanged to string-address
    /// client methods, while 01, 02, 05 and 06 convert it with ParseAddress.
    /// </summary>
    [ObservableProperty]
    private string _address = "0";

    /// <summary>
    /// Parsed in ReadAsync; it must be a positive integer, so "0", "-3" or "abc" stop the read with
    /// an InvalidLength entry.
    /// </summary>
    [ObservableProperty]
    private string _readLength = "1";

    /// <summary>
    /// Holds one value for codes 05 and 06, or a comma-separated list for codes 15 and 16.
    /// </summary>
    [ObservableProperty]
    private string _writeValue = "0";

    /// <summary>
    /// Only read function code 03 looks at this; "Bool" is offered in DataTypes but has no branch
    /// under 03, so it produces an unsupported-data-type entry.
    /// </summary>
    [ObservableProperty]
    private string _selectedDataType = "Int";

    [ObservableProperty]
    private FunctionCodeItem _selectedReadFunctionCodeItem;

    [ObservableProperty]
    private FunctionCodeItem _selectedWriteFunctionCodeItem;

    public ModbusRtuDebugViewModel(ILogService logger)
    {
        _logger = logger;
        MaxEntries = 1000;
        StatusText = L("Ready", "就绪");
        // Must run before the two index lookups below: index 2 of the read list is
        // ReadHoldingRegister and index 1 of the write list is WriteSingleRegister. The lookups
        // assign the backing fields directly, so no property-change notification is raised during
        // construction.
        InitializeFunctionCodeItems();
        _selectedReadFunctionCodeItem = _readFunctionCodeItems[2]; // 默认选择03 Read Holding Register
        _selectedWriteFunctionCodeItem = _writeFunctionCodeItems[1]; // 默认选择 06 Write Single Register
    }

    public string[] DataTypes { get; } = ["Bool", "Int", "DInt", "Real", "String"];

    public ObservableCollection<FunctionCodeItem> ReadFunctionCodeItems => _readFunctionCodeItems;

    public ObservableCollection<FunctionCodeItem> WriteFunctionCodeItems => _writeFunctionCodeItems;

    private static bool IsReadFunctionCode(ModbusFunctionCode code)
    {
        return code is ModbusFunctionCode.ReadCoil or ModbusFunctionCode.ReadDiscreteInput 
                    or ModbusFunctionCode.ReadHoldingRegister or ModbusFunctionCode.ReadInputRegister;
    }

    private static bool IsWriteFunctionCode(ModbusFunctionCode code)
    {
        return code is ModbusFunctionCode.WriteSingleCoil or ModbusFunctionCode.WriteSingleRegister 
                    or ModbusFunctionCode.WriteMultipleCoils or ModbusFunctionCode.WriteMultipleRegisters;
    }

    /// <summary>
    /// Clears before adding, so a second call rebuilds the same four items per list instead of
    /// appending duplicates.
    /// </summary>
    private void InitializeFunctionCodeItems()
    {
        // 读功能码
        _readFunctionCodeItems.Clear();
        _readFunctionCodeItems.Add(new FunctionCodeItem(ModbusFunctionCode.ReadCoil));
        _readFunctionCodeItems.Add(new FunctionCodeItem(ModbusFunctionCode.ReadDiscreteInput));
        _readFunctionCodeItems.Add(new FunctionCodeItem(ModbusFunctionCode.ReadHoldingRegister));
        _readFunctionCodeItems.Add(new FunctionCodeItem(ModbusFunctionCode.ReadInputRegister));

        // 写功能码
        _writeFunctionCodeItems.Clear();
        _writeFunctionCodeItems.Add(new FunctionCodeItem(ModbusFunctionCode.WriteSingleCoil));
        _writeFunctionCodeItems.Add(new FunctionCodeItem(ModbusFunctionCode.WriteSingleRegister));
        _writeFunctionCodeItems.Add(new FunctionCodeItem(ModbusFunctionCode.WriteMultipleCoils));
        _writeFunctionCodeItems.Add(new FunctionCodeItem(ModbusFunctionCode.WriteMultipleRegisters));
    }

    #region 连接与读写命令

    /// <summary>
    /// Exposed to the view as ConnectCommand by the toolkit source generator.
    /// </summary>
    [RelayCommand]
    private async Task ConnectAsync()
    {
        try
        {
            // Reset in the finally block, so the flag clears whether the connect succeeds, fails
            // or throws.
            IsConnecting = true;
            StatusText = L("Connecting", "连接中...");

            // Disposes any previous client before replacing it, so connecting twice does not leave
            // the earlier client undisposed.
            _modbusRtu?.Dispose();
            _modbusRtu = new ModbusRtuClient(new ModbusRtuCfg
            {
                PortName = PortName,
                BaudRate = BaudRate,
                SlaveId = (byte)SlaveId,
                TimeoutMs = 5000,
            });

            bool isConnected = await _modbusRtu.ConnectAsync();

            if (isConnected)
            {
                IsConnected = true;
                StatusText = L("Connected", "已连接");
                // Function code 0 marks system entries (connection state, validation, exceptions)
                // as opposed to entries for an actual Modbus request.
                AddDebugEntry(0, L("SystemLabel", "系统"), L("ConnectSucceeded", "连接成功"));
            }
            else
            {
                StatusText = L("ConnectFailed", "连接失败");
                // The fourth argument lands in the entry's RequestFrame field.
                AddDebugEntry(0, L("SystemLabel", "系统"), L("ConnectFailed", "连接失败"), "Modbus RTU");
            }
        }
        catch (Exception ex)
        {
            StatusText = L("ConnectException", "连接异常");
            AddDebugEntry(0, L("SystemLabel", "系统"), L("ConnectException", "连接异常"), ex.Message);
            _logger.Error("Modbus RTU 连接失败", ex);
        }
        finally
        {
            IsConnecting = false;
        }
    }

    /// <summary>
    /// Works even when no client exists: the state is still set to disconnected and logged. If the
    /// client's DisconnectAsync throws, the dispose, the null assignment and the state change are
    /// skipped.
    /// </summary>
    [RelayCommand]
    private async Task DisconnectAsync()
    {
        try
        {
            if (_modbusRtu != null)
            {
                await _modbusRtu.DisconnectAsync();
                _modbusRtu.Dispose();
                _modbusRtu = null;
            }

            IsConnected = false;
            StatusText = L("Disconnected", "已断开");
            AddDebugEntry(0, L("SystemLabel", "系统"), L("DisconnectedOp", "断开连接"));
        }
        catch (Exception ex)
        {
            AddDebugEntry(0, L("SystemLabel", "系统"), L("DisconnectException", "断开异常"), ex.Message);
            _logger.Error("Modbus RTU 断开失败", ex);
        }
    }

    /// <summary>
    /// Each case either sets result and breaks, or adds a failure entry and returns. Reaching the
    /// final success entry therefore means result holds the formatted values.
    /// </summary>
    [RelayCommand]
    private async Task ReadAsync()
    {
        if (_modbusRtu == null || !IsConnected)
        {
            AddDebugEntry(0, L("SystemLabel", "系统"), L("NotConnected", "未连接"), L("ConnectFirst", "请先连接设备"));
            return;
        }

        try
        {
            string addr = Address;
            if (string.IsNullOrWhiteSpace(addr))
            {
                AddDebugEntry(0, L("SystemLabel", "系统"), L("InvalidAddress", "地址无效"), L("AddressCannotBeEmpty", "地址不能为空"));
                return;
            }

            if (!int.TryParse(ReadLength, out int length) || length <= 0)
            {
                AddDebugEntry(0, L("SystemLabel", "系统"), L("InvalidLength", "长度无效"), L("LengthMustBePositive", "长度必须为正整数"));
                return;
            }

            // Converting the enum to int lets the switch below match numeric function codes 1 to
            // 4.
            int functionCode = (int)SelectedReadFunctionCodeItem.Code;

            object? result;
            switch (functionCode)
            {
                case 01:
                {
                    // Uses the client's async API with a numeric address; a non-numeric address
                    // throws in ParseAddress inside the lambda, which TryReadAsync reports as
                    // ReadFailed.
                    var coils = await TryReadAsync(() => _modbusRtu.ReadCoilsAsync(ParseAddress(addr), (ushort)length));
                    if (coils.IsSuccess)
                    {
                        // Values are joined with commas, for example two coils read as
                        // "True,False".
                        result = string.Join(",", coils.Content);
                        break;
                    }

                    AddDebugEntry(functionCode, L("ReadLabel", "读取"), L("ReadFailed", "读取失败"), coils.Message);
                    return;
                }
                case 02:
                {
                    var inputs = await TryReadAsync(() => _modbusRtu.ReadInputsAsync(ParseAddress(addr), (ushort)length));
                    if (inputs.IsSuccess)
                    {
                        result = string.Join(",", inputs.Content);
                        break;
                    }

                    AddDebugEntry(functionCode, L("ReadLabel", "读取"), L("ReadFailed", "读取失败"), inputs.Message);
                    return;
                }
                case 03:
                {
                    // The 03 branches call blocking string-address methods, wrapped in
                    // TryReadSyncAsync so they run on the thread pool.
                    switch (SelectedDataType)
                    {
                        case "Int":
                        {
                            var ints = await TryReadSyncAsync(() => _modbusRtu.ReadInt16(addr, length));
                            if (ints.IsSuccess)
                            {
                                result = string.Join(",", ints.Content);
                                break;
                            }

                            AddDebugEntry(functionCode, L("ReadLabel", "读取"), L("ReadFailed", "读取失败"), ints.Message);
                            return;
                        }
                        case "DInt":
                        {
                            var dInts = await TryReadSyncAsync(() => _modbusRtu.ReadInt32(addr, length));
                            if (dInts.IsSuccess)
                            {
                                result = string.Join(",", dInts.Content);
                                break;
                            }

                            AddDebugEntry(functionCode, L("ReadLabel", "读取"), L("ReadFailed", "读取失败"), dInts.Message);
                            return;
                        }
                        case "Real":
                        {
                            var reals = await TryReadSyncAsync(() => _modbusRtu.ReadFloat(addr, length));
                            if (reals.IsSuccess)
                            {
                                result = string.Join(",", reals.Content);
                                break;
                            }

                            AddDebugEntry(functionCode, L("ReadLabel", "读取"), L("ReadFailed", "读取失败"), reals.Message);
                            return;
                        }
                        case "String":
                        {
                            // The entered length is doubled before it is passed, so Length 2
                            // requests 4. The returned bytes are decoded as ASCII and trailing NUL
                            // characters are trimmed.
                            var strBytes = await TryReadSyncAsync(() => _modbusRtu.ReadModbus(addr, length * 2));
                            if (strBytes.IsSuccess)
                            {
                                result = System.Text.Encoding.ASCII.GetString(strBytes.Content).TrimEnd('\0');
                                break;
                            }

                            AddDebugEntry(functionCode, L("ReadLabel", "读取"), L("ReadFailed", "读取失败"), strBytes.Message);
                            return;
                        }
                        default:
                        {
                            AddDebugEntry(functionCode, L("ReadLabel", "读取"), L("UnsupportedDataTypeForRead", "数据类型不支持"), SelectedDataType);
                            return;
                        }
                    }

                    // Reached only after an inner case breaks; it leaves the outer case so the
                    // success entry is written.
                    break;
                }
                case 04:
                {
                    // The address gets an "x=4;" prefix. Code 04 values are always decoded as
                    // Int16, whatever SelectedDataType says.
                    var inputRegs = await TryReadSyncAsync(() => _modbusRtu.ReadInt16("x=4;" + addr, length));
                    if (inputRegs.IsSuccess)
                    {
                        result = string.Join(",", inputRegs.Content);
                        break;
                    }

                    AddDebugEntry(functionCode, L("ReadLabel", "读取"), L("ReadFailed", "读取失败"), inputRegs.Message);
                    return;
                }
                default:
                {
                    AddDebugEntry(functionCode, L("ReadLabel", "读取"), L("UnsupportedReadFc", "功能码不支持读取"), functionCode.ToString());
                    return;
                }
            }

            // Falls back to the NoData text if result is null.
            AddDebugEntry(functionCode, L("ReadLabel", "读取"), L("ReadSucceeded", "读取成功"), result?.ToString() ?? L("NoData", "无数据"));
        }
        catch (Exception ex)
        {
            // Catches exceptions raised outside the wrapper helpers; these are logged as a system
            // entry with function code 0.
            AddDebugEntry(0, L("SystemLabel", "系统"), L("ReadException", "读取异常"), ex.Message);
            _logger.Error("Modbus RTU 读取失败", ex);
        }
    }

    [NoPermission("调试界面手动写入测试设备数据")]
    [RelayCommand]
    private async Task WriteAsync()
    {
        if (_modbusRtu == null || !IsConnected)
        {
            AddDebugEntry(0, L("SystemLabel", "系统"), L("NotConnected", "未连接"), L("ConnectFirst", "请先连接设备"));
            return;
        }

        try
        {
            string addr = Address;
            if (string.IsNullOrWhiteSpace(addr))
            {
                AddDebugEntry(0, L("SystemLabel", "系统"), L("InvalidAddress", "地址无效"), L("AddressCannotBeEmpty", "地址不能为空"));
                return;
            }

            int functionCode = (int)SelectedWriteFunctionCodeItem.Code;
            bool result = false;

            switch (functionCode)
            {
                case 05:
                {
                    // bool.TryParse accepts only "true" or "false" in any letter case, so "1" or
                    // "on" is rejected.
                    if (!bool.TryParse(WriteValue, out bool coilValue))
                    {
                        AddDebugEntry(functionCode, L("WriteLabel", "写入"), L("InvalidValueLabel", "值无效"), L("CoilValueMustBeBool", "线圈值必须为 true/false"));
                        return;
                    }
                    var writeCoil = await TryWriteAsync(() => _modbusRtu.WriteSingleCoilAsync(ParseAddress(addr), coilValue));
                    result = writeCoil.IsSuccess;
                    if (!result)
                    {
                        AddDebugEntry(functionCode, L("WriteLabel", "写入"), L("WriteFailed", "写入失败"), writeCoil.Message);
                        return;
                    }
                    break;
                }
                case 06:
                {
                    // short.TryParse limits the value to -32768..32767, so "40000" is rejected.
                    // The ushort cast keeps the 16-bit pattern, so "-1" is written as 65535.
                    if (!short.TryParse(WriteValue, out short regValue))
                    {
                        AddDebugEntry(functionCode, L("WriteLabel", "写入"), L("InvalidValueLabel", "值无效"), L("RegisterValueMustBeInt", "寄存器值必须为整数"));
                        return;
                    }
                    var writeReg = await TryWriteAsync(() => _modbusRtu.WriteSingleRegisterAsync(ParseAddress(addr), (ushort)regValue));
                    result = writeReg.IsSuccess;
                    if (!result)
                    {
                        AddDebugEntry(functionCode, L("WriteLabel", "写入"), L("WriteFailed", "写入失败"), writeReg.Message);
                        return;
                    }
                    break;
                }
                case 15:
                {
                    // bool.TryParse accepts only "true" or "false" (any case). Any other entry,
                    // such as "1", rejects the whole write. An empty value is rejected too, because
                    // splitting "" gives [""].
                    string[] coilTexts = WriteValue.Split(',');
                    if (!coilTexts.All(v => bool.TryParse(v.Trim(), out _)))
                    {
                        AddDebugEntry(functionCode, L("WriteLabel", "写入"), L("InvalidValueLabel", "值无效"), L("CoilValueMustBeBool", "线圈值必须为 true/false"));
                        return;
                    }
                    // Parse cannot fail here because the All check above passed for the same
                    // trimmed texts.
                    bool[] coilValues = coilTexts.Select(v => bool.Parse(v.Trim())).ToArray();

                    // Codes 15 and 16 pass the raw address text to blocking client methods run via
                    // TryWriteSyncAsync; codes 05 and 06 use the async numeric-address API
                    // instead.
                    var writeCoils = await TryWriteSyncAsync(() => _modbusRtu.WriteBool(addr, coilValues));
                    result = writeCoils.IsSuccess;
                    if (!result)
                    {
                        AddDebugEntry(functionCode, L("WriteLabel", "写入"), L("WriteFailed", "写入失败"), writeCoils.Message);
                        return;
                    }
                    break;
                }
                case 16:
                {
                    // Any entry that does not parse as short, or an empty value, rejects the whole
                    // write.
                    string[] regTexts = WriteValue.Split(',');
                    if (!regTexts.All(v => short.TryParse(v.Trim(), out _)))
                    {
                        AddDebugEntry(functionCode, L("WriteLabel", "写入"), L("InvalidValueLabel", "值无效"), L("RegisterValueMustBeInt", "寄存器值必须为整数"));
                        return;
                    }
                    // For example "1, -2,300" becomes [1, -2, 300]; spaces around entries are
                    // allowed because each one is trimmed.
                    short[] regValues = regTexts.Select(v => short.Parse(v.Trim())).ToArray();

                    var writeRegs = await TryWriteSyncAsync(() => _modbusRtu.WriteInt16(addr, regValues));
                    result = writeRegs.IsSuccess;
                    if (!result)
                    {
                        AddDebugEntry(functionCode, L("WriteLabel", "写入"), L("WriteFailed", "写入失败"), writeRegs.Message);
                        return;
                    }
                    break;
                }
                default:
                {
                    AddDebugEntry(functionCode, L("WriteLabel", "写入"), L("UnsupportedWriteFc", "功能码不支持写入"), functionCode.ToString());
                    return;
                }
            }

            // The raw input text is logged, not the parsed values.
            AddDebugEntry(
                functionCode,
                L("WriteLabel", "写入"),
                L("WriteSucceeded", "写入成功"),
                WriteValue);
        }
        catch (Exception ex)
        {
            AddDebugEntry(0, L("SystemLabel", "系统"), L("WriteException", "写入异常"), ex.Message);
            _logger.Error("Modbus RTU 写入失败", ex);
        }
    }

    /// <summary>
    /// Awaits the client's task and turns any exception into a Failure carrying its message. Read
    /// branches therefore report ReadFailed instead of reaching ReadAsync's outer catch.
    /// ConfigureAwait(false) affects only this helper; the caller's own await still resumes on its
    /// captured context.
    /// </summary>
    private static async Task<ModbusDebugResult<T>> TryReadAsync<T>(Func<Task<T>> action)
    {
        try
        {
            T value = await action().ConfigureAwait(false);
            return ModbusDebugResult.Success(value);
        }
        catch (Exception ex)
        {
            return ModbusDebugResult.Failure<T>(ex.Message);
        }
    }

    /// <summary>
    /// Runs a blocking client call on the thread pool so the UI thread is not held during the
    /// serial exchange; exceptions are converted the same way as in TryReadAsync.
    /// </summary>
    private static async Task<ModbusDebugResult<T>> TryReadSyncAsync<T>(Func<T> action)
    {
        try
        {
            T value = await Task.Run(action).ConfigureAwait(false);
            return ModbusDebugResult.Success(value);
        }
        catch (Exception ex)
        {
            return ModbusDebugResult.Failure<T>(ex.Message);
        }
    }

    /// <summary>
    /// Write counterpart of TryReadAsync. There is no value, so success is just the absence of an
    /// exception.
    /// </summary>
    private static async Task<ModbusDebugResult> TryWriteAsync(Func<Task> action)
    {
        try
        {
            await action().ConfigureAwait(false);
            return ModbusDebugResult.Success();
        }
        catch (Exception ex)
        {
            return ModbusDebugResult.Failure(ex.Message);
        }
    }

    /// <summary>
    /// Write counterpart of TryReadSyncAsync, used for the blocking WriteBool and WriteInt16 calls.
    /// </summary>
    private static async Task<ModbusDebugResult> TryWriteSyncAsync(Action action)
    {
        try
        {
            await Task.Run(action).ConfigureAwait(false);
            return ModbusDebugResult.Success();
        }
        catch (Exception ex)
        {
            return ModbusDebugResult.Failure(ex.Message);
        }
    }

    /// <summary>
    /// Anything up to the first ';' is dropped, so "x=4;100" gives 100. Text that is not a number
    /// from 0 to 65535, such as "abc" or "70000", throws, which the callers' wrappers report as a
    /// failed read or write.
    /// </summary>
    private static ushort ParseAddress(string addr)
    {
        int semi = addr.IndexOf(';');
        string addrPart = semi >= 0 ? addr.Substring(semi + 1) : addr;
        // Surrounding spaces are trimmed before parsing, and the exception message quotes the
        // whole original text, prefix included.
        return ushort.TryParse(addrPart.Trim(), out var offset) ? offset : throw new FormatException($"{L("InvalidAddress", "地址无效")}: {addr}");
    }

    #endregion

    #region 清空

    [NoPermission("调试界面清空本地显示记录")]
    [RelayCommand]
    private void Clear()
    {
        // After clearing, one "log cleared" system entry is added, so the list is never left empty
        // by this command.
        ClearEntries();
        AddDebugEntry(0, L("SystemLabel", "系统"), L("LogCleared", "已清空日志"));
    }

    #endregion

    /// <summary>
    /// The level is always "Info", even for failures and exceptions. A null request or response
    /// frame is stored as an empty string, and the timestamp is local time.
    /// </summary>
    private void AddDebugEntry(int functionCode, string message, string detail, string? requestFrame = null, string? responseFrame = null)
    {
        AddEntry(new CommDebugEntryViewModel
        {
            Timestamp = DateTime.Now,
            FunctionCode = functionCode,
            Message = message,
            Detail = detail,
            Level = "Info",
            RequestFrame = requestFrame ?? "",
            ResponseFrame = responseFrame ?? ""
        });
    }

    #region 本地化
    /// <summary>
    /// Every key gets the "Comm." prefix before lookup, and the Chinese fallback text is passed
    /// along with it to Loc.T.
    /// </summary>
    private static string L(string key, string fallback) => Loc.T($"Comm.{key}", fallback);
    private static string LF(string key, string fallback, params object[] args) => string.Format(Loc.T($"Comm.{key}", fallback), args);
    #endregion
}
