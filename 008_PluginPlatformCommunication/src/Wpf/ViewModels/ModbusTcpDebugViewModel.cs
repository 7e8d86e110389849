/*
 * A view model for a WPF Modbus TCP debug panel: it connects a ModbusTcpClient from the entered
 * host, port and station number, then runs one read or write at a time and logs each one. The Read
 * and Write commands switch on the selected function code and hand off to a helper for that code.
 * Each helper parses the start address and builds a hex text of the request frame, then calls the
 * client inside a Try wrapper that turns exceptions into result objects. It then formats the
 * returned values and adds a debug entry. The logged frames are built here from the inputs and the
 * returned data. A static counter supplies transaction ids, and _requestTransactionId pairs each
 * response frame with the request frame built just before it.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using SDM.Communication.Modbus;
using SDM.Core.Abstractions;
using SDM.UI.Foundation.Mvvm;
using SDM.UI.Foundation.Localization;

namespace Plugin.Platform.Communication.Wpf.ViewModels;

/// <summary>
/// Modbus TCP 调试面板 ViewModel
/// 支持功能码 1/2/3/4/5/6/15/16 的读写操作
/// </summary>
public sealed partial class ModbusTcpDebugViewModel : DebugConsoleViewModelBase<CommDebugEntryViewModel>, IDisposable
{
    private readonly ILogService _logger;
    /// <summary>
    /// Null until the first connect; ConnectAsync replaces it, and DisconnectAsync and Dispose
    /// clear it. ReadAsync and WriteAsync return at once while it is null.
    /// </summary>
    private ModbusTcpClient? _client;
    /// <summary>
    /// Backing fields written directly in the constructor, so the data-type adjustments in the
    /// public setters do not run for the initial selection.
    /// </summary>
    private FunctionCodeItem _selectedReadFunctionCodeItem;
    private FunctionCodeItem _selectedWriteFunctionCodeItem;

    // Transaction ID 自增 (每次发送递增，手动构建帧使用)
    private static ushort _transactionId;
    // 最近一次请求帧的 Transaction ID（响应帧沿用）
    private ushort _requestTransactionId;

    #region Properties — 连接参数

    /// <summary>
    /// The toolkit generates a public IpAddress property with change notification; ConnectAsync
    /// reads it only when building a new client.
    /// </summary>
    [ObservableProperty]
    private string _ipAddress = "127.0.0.1";

    /// <summary>
    /// Cast to byte both for the client config and for the unit id in logged frames, so only the
    /// low 8 bits take effect (256 becomes 0).
    /// </summary>
    [ObservableProperty]
    private int _slaveId = 1;

    [ObservableProperty]
    private int _port = 502;

    #endregion

    #region Properties — 读写参数

    /// <summary>
    /// Kept as raw text because the register paths pass it to the client's string API unchanged,
    /// while ParseAddress extracts only the trailing number for the coil APIs and the logged
    /// frames.
    /// </summary>
    [ObservableProperty]
    private string _address = "0";

    /// <summary>
    /// Interpreted by the write function code: one boolean for FC05, a list of booleans for FC15,
    /// one typed value for FC06, and a comma- or semicolon-separated list of typed values for FC16.
    /// </summary>
    [ObservableProperty]
    private string _writeValue = "0";

    /// <summary>
    /// For coils and discrete inputs this is the bit count; for registers it counts values of
    /// SelectedDataType, which ReadRegistersAsync converts into a register count.
    /// </summary>
    [ObservableProperty]
    private int _readLength = 1;

    /// <summary>
    /// Forced to Bool whenever a bit function is selected. It decides how many registers each value
    /// takes and how write text is serialized.
    /// </summary>
    [ObservableProperty]
    private ModbusDataType _selectedDataType = ModbusDataType.UInt16;

    #endregion

    #region Collections

    /// <summary>
    /// Filled once in the constructor with the four read codes, in Enum.GetValues order.
    /// </summary>
    public ObservableCollection<FunctionCodeItem> ReadFunctionCodeItems { get; }
    public ObservableCollection<FunctionCodeItem> WriteFunctionCodeItems { get; }
    /// <summary>
    /// Lists every ModbusDataType value, Bool included, even though register reads treat Bool as
    /// one register per value.
    /// </summary>
    public ObservableCollection<ModbusDataType> DataTypes { get; }

    #endregion

    #region Function Code Filters

    /// <summary>
    /// Selects which enum members appear in the read combo box; the constructor's default index
    /// depends on the order of the members kept here.
    /// </summary>
    private static bool IsReadFunctionCode(ModbusFunctionCode code) =>
        code is ModbusFunctionCode.ReadCoil
             or ModbusFunctionCode.ReadDiscreteInput
             or ModbusFunctionCode.ReadHoldingRegister
             or ModbusFunctionCode.ReadInputRegister;

    private static bool IsWriteFunctionCode(ModbusFunctionCode code) =>
        code is ModbusFunctionCode.WriteSingleCoil
             or ModbusFunctionCode.WriteSingleRegister
             or ModbusFunctionCode.WriteMultipleCoils
             or ModbusFunctionCode.WriteMultipleRegisters;

    #endregion

    #region UI Enable Properties

    /// <summary>
    /// Computed from the selection and not stored, so both function-code setters raise its change
    /// notification by hand.
    /// </summary>
    public bool IsReadBitFunction => _selectedReadFunctionCodeItem?.Code is
        ModbusFunctionCode.ReadCoil or ModbusFunctionCode.ReadDiscreteInput;

    public bool IsWriteBitFunction => _selectedWriteFunctionCodeItem?.Code is
        ModbusFunctionCode.WriteSingleCoil or ModbusFunctionCode.WriteMultipleCoils;

    /// <summary>
    /// Called by the base class when the connection state changes; it refreshes CanExecute because
    /// the relay commands do not re-query on their own.
    /// </summary>
    protected override void OnConnectionStateChanged() => RaiseAllCommandStates();

    #endregion

    #region Commands

    public ICommand ConnectCommand { get; }
    public ICommand DisconnectCommand { get; }
    public ICommand ReadCommand { get; }
    public ICommand WriteCommand { get; }
    public ICommand ClearCommand { get; }

    #endregion

    public ModbusTcpDebugViewModel(ILogService logger)
    {
        _logger = logger;

        // Enum.GetValues returns members sorted by underlying value, and the filter keeps that
        // order.
        ReadFunctionCodeItems = [.. Enum.GetValues(typeof(ModbusFunctionCode))
            .Cast<ModbusFunctionCode>()
            .Where(IsReadFunctionCode)
            .Select(fc => new FunctionCodeItem(fc))];
        WriteFunctionCodeItems = [.. Enum.GetValues(typeof(ModbusFunctionCode))
            .Cast<ModbusFunctionCode>()
            .Where(IsWriteFunctionCode)
            .Select(fc => new FunctionCodeItem(fc))];
        // Index 2 picks the third read code and index 1 the second write code in that sorted
        // order, so the defaults follow the enum's numeric values.
        _selectedReadFunctionCodeItem = ReadFunctionCodeItems[2];
        _selectedWriteFunctionCodeItem = WriteFunctionCodeItems[1];
        DataTypes = [.. Enum.GetValues(typeof(ModbusDataType)).Cast<ModbusDataType>()];

        // Connect stays disabled while a connect is in flight or already succeeded. Disconnect,
        // Read and Write need IsConnected. These predicates are only re-evaluated through
        // RaiseAllCommandStates.
        ConnectCommand = new RelayCommand(async _ => await ConnectAsync(), _ => !IsConnected && !IsConnecting);
        DisconnectCommand = new RelayCommand(async _ => await DisconnectAsync(), _ => IsConnected);
        ReadCommand = new RelayCommand(async _ => await ReadAsync(), _ => IsConnected);
        WriteCommand = new RelayCommand(async _ => await WriteAsync(), _ => IsConnected);
        // Always enabled; clearing the log does not touch the connection.
        ClearCommand = new RelayCommand(_ => ClearHistory());
    }

    // ---- 功能码切换联动 ----

    public FunctionCodeItem SelectedReadFunctionCodeItem
    {
        get => _selectedReadFunctionCodeItem;
        set
        {
            // SetProperty returns true only when the value actually changes, and a null selection
            // skips the data-type adjustment.
            if (SetProperty(ref _selectedReadFunctionCodeItem, value) && value != null)
            {
                // Bool is left only when neither combo box points at a bit function. For example,
                // with the write side on WriteSingleCoil, switching the read side to
                // ReadHoldingRegister keeps Bool selected.
                OnPropertyChanged(nameof(IsReadBitFunction));
                // 位类型切换时重置数据类型选择
                if (IsReadBitFunction && SelectedDataType != ModbusDataType.Bool)
                    SelectedDataType = ModbusDataType.Bool;
                else if (!IsReadBitFunction && !IsWriteBitFunction && SelectedDataType == ModbusDataType.Bool)
                    SelectedDataType = ModbusDataType.UInt16;
            }
        }
    }

    public FunctionCodeItem SelectedWriteFunctionCodeItem
    {
        get => _selectedWriteFunctionCodeItem;
        set
        {
            if (SetProperty(ref _selectedWriteFunctionCodeItem, value) && value != null)
            {
                // Same rule as the read setter, seen from the write side. Selecting
                // WriteMultipleCoils forces Bool, and WriteSingleRegister restores UInt16 only if
                // the read side is also on a register code.
                OnPropertyChanged(nameof(IsWriteBitFunction));
                if (IsWriteBitFunction && SelectedDataType != ModbusDataType.Bool)
                    SelectedDataType = ModbusDataType.Bool;
                else if (!IsReadBitFunction && !IsWriteBitFunction && SelectedDataType == ModbusDataType.Bool)
                    SelectedDataType = ModbusDataType.UInt16;
            }
        }
    }

    #region Connection

    /// <summary>
    /// IsConnecting stays true for the whole attempt, which keeps the Connect command disabled, and
    /// the finally block always clears it. Every failure ends in the status text and a log entry
    /// with function code 0.
    /// </summary>
    public async Task ConnectAsync()
    {
        IsConnecting = true;
        try
        {
            // The previous client is disposed before a new one replaces it, so reconnecting does
            // not leave the old instance open.
            _client?.Dispose();

            // A fresh config is built from the current fields on each connect, with a fixed 5000
            // ms timeout; later edits to host, port or station only apply on the next connect.
            var cfg = new ModbusTcpCfg
            {
                Host = IpAddress,
                Port = Port,
                SlaveId = (byte)SlaveId,
                TimeoutMs = 5000,
            };

            _client = new ModbusTcpClient(cfg);
            // The client's boolean result becomes the connection state; a false result is reported
            // as a failure without throwing.
            IsConnected = await _client.ConnectAsync();
            if (!IsConnected)
            {
                StatusText = LF("ConnectFailedColonFormat", "连接失败: {0}", "Modbus TCP");
                AddDebugEntry("Error", LF("ConnectFailedColonFormat", "连接失败: {0}", "Modbus TCP"), 0);
            }
            else
            {
                StatusText = LF("ConnectedEndpointFormat", "已连接 {0}:{1}", IpAddress, Port);
                AddDebugEntry("Info", LF("ConnectSucceededStationFormat", "连接成功: {0}:{1} (站号={2})", IpAddress, Port, SlaveId), 0);
            }
        }
        catch (Exception ex)
        {
            IsConnected = false;
            StatusText = LF("ConnectExceptionColonFormat", "连接异常: {0}", ex.Message);
            AddDebugEntry("Error", LF("ConnectExceptionColonFormat", "连接异常: {0}", ex.Message), 0);
        }
        finally
        {
            IsConnecting = false;
        }
    }

    /// <summary>
    /// If the client's DisconnectAsync throws, control jumps to the catch before the client is
    /// cleared, so _client and IsConnected keep their old values.
    /// </summary>
    public async Task DisconnectAsync()
    {
        try
        {
            if (_client != null)
            {
                await _client.DisconnectAsync();
                _client.Dispose();
            }
            _client = null;
            IsConnected = false;
            StatusText = L("Disconnected", "已断开");
            AddDebugEntry("Info", L("DisconnectedConnection", "已断开连接"), 0);
        }
        catch (Exception ex)
        {
            StatusText = LF("DisconnectExceptionFormat", "断开异常: {0}", ex.Message);
            AddDebugEntry("Error", LF("DisconnectExceptionFormat", "断开异常: {0}", ex.Message), 0);
        }
    }

    #endregion

    #region Read Operations

    public async Task ReadAsync()
    {
        // Guards against running after Dispose or a failed connect; the Read command's CanExecute
        // alone does not cover direct calls.
        if (_client == null || !IsConnected) return;

        try
        {
            // Address and length are read once here. The register path still reads
            // SelectedDataType live inside ReadRegistersAsync.
            var addr = Address;
            var length = ReadLength;

            // Only the four read codes have cases; any other code does nothing.
            switch (_selectedReadFunctionCodeItem.Code)
            {
                case ModbusFunctionCode.ReadCoil:
                    // The int length is cast to ushort, so only its low 16 bits reach the helper.
                    await ReadCoilsAsync(addr, (ushort)length);
                    break;

                case ModbusFunctionCode.ReadDiscreteInput:
                    await ReadDiscreteInputsAsync(addr, (ushort)length);
                    break;

                case ModbusFunctionCode.ReadHoldingRegister:
                    await ReadRegistersAsync(addr, (ushort)length, fc: 3, registerType: L("HoldingRegister", "保持寄存器"));
                    break;

                case ModbusFunctionCode.ReadInputRegister:
                    await ReadRegistersAsync(addr, (ushort)length, fc: 4, registerType: L("InputRegister", "输入寄存器"));
                    break;
            }
        }
        catch (Exception ex)
        {
            // Catches what the Try wrappers do not cover, mainly the FormatException from
            // ParseAddress, and logs it under the selected function code.
            StatusText = LF("ReadExceptionColonFormat", "读取异常: {0}", ex.Message);
            AddDebugEntry("Error", LF("ReadExceptionColonFormat", "读取异常: {0}", ex.Message), (int)_selectedReadFunctionCodeItem.Code);
        }
    }

    /// <summary>
    /// Turns any exception from the client call into a failure result carrying the message, so each
    /// helper can log a Tx-only entry instead of unwinding.
    /// </summary>
    private static async Task<ModbusDebugResult<T>> TryReadAsync<T>(Func<Task<T>> action)
    {
        try
        {
            return ModbusDebugResult.Success(await action().ConfigureAwait(false));
        }
        catch (Exception ex)
        {
            return ModbusDebugResult.Failure<T>(ex.Message);
        }
    }

    /// <summary>
    /// Runs a synchronous client API on the thread pool so the UI thread is not blocked; exceptions
    /// come back as failure results.
    /// </summary>
    private static async Task<ModbusDebugResult<T>> TryReadSyncAsync<T>(Func<T> action)
    {
        try
        {
            return ModbusDebugResult.Success(await Task.Run(action).ConfigureAwait(false));
        }
        catch (Exception ex)
        {
            return ModbusDebugResult.Failure<T>(ex.Message);
        }
    }

    /// <summary>
    /// Write counterpart of TryReadAsync: success carries no content and failure carries the
    /// exception message.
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
    /// Thread-pool wrapper for the synchronous write API, with the same failure mapping as
    /// TryWriteSyncAsync's read twin.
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
    /// The request frame is built before the call so that it claims the new transaction id, which
    /// the response frame below repeats. On failure only the Tx frame is logged.
    /// </summary>
    private async Task ReadCoilsAsync(string addr, ushort length)
    {
        var startAddr = ParseAddress(addr);
        var reqFrame = BuildReadRequestFrame(fc: 1, startAddr, length);
        // The lambda reads _client when it runs; the null-forgiving operator relies on the guard
        // in ReadAsync.
        var result = await TryReadAsync(() => _client!.ReadCoilsAsync(startAddr, length));
        if (!result.IsSuccess)
        {
            StatusText = LF("ReadCoilFailedFormat", "读线圈失败: {0}", result.Message);
            AddDebugEntry("Error", LF("FcReadFailedFormat", "FC{0:D2} {1} {2} x{3} 失败: {4}", 1, L("ModbusReadCoil", "读线圈"), addr, length, result.Message),
                functionCode: 1, requestFrame: "Tx: " + reqFrame);
            return;
        }

        var values = result.Content!;
        // Each bit is shown with its offset from the start address, for example "[0]=1, [1]=0,
        // [2]=1".
        var display = string.Join(", ", values.Select((v, i) => $"[{i}]={BoolText(v)}"));
        var respFrame = BuildReadBoolResponseFrame(fc: 1, values);
        StatusText = TruncateStatus(LF("AddressDisplayFormat", "地址 {0}: {1}", addr, display));
        AddDebugEntry("Info", LF("FcReadEntryFormat", "FC{0:D2} {1} {2} x{3}", 1, L("ModbusReadCoil", "读线圈"), addr, length),
            functionCode: 1, requestFrame: "Tx: " + reqFrame, responseFrame: "Rx: " + respFrame, detail: display);
    }

    /// <summary>
    /// Mirrors ReadCoilsAsync for function code 2, using the client's input-bit read.
    /// </summary>
    private async Task ReadDiscreteInputsAsync(string addr, ushort length)
    {
        var startAddr = ParseAddress(addr);
        var reqFrame = BuildReadRequestFrame(fc: 2, startAddr, length);
        var result = await TryReadAsync(() => _client!.ReadInputsAsync(startAddr, length));
        if (!result.IsSuccess)
        {
            StatusText = LF("ReadDiscreteInputFailedFormat", "读离散输入失败: {0}", result.Message);
            AddDebugEntry("Error", LF("FcReadFailedFormat", "FC{0:D2} {1} {2} x{3} 失败: {4}", 2, L("ModbusReadDiscreteInput", "读离散输入"), addr, length, result.Message),
                functionCode: 2, requestFrame: "Tx: " + reqFrame);
            return;
        }

        var values = result.Content!;
        var display = string.Join(", ", values.Select((v, i) => $"[{i}]={BoolText(v)}"));
        var respFrame = BuildReadBoolResponseFrame(fc: 2, values);
        StatusText = TruncateStatus(LF("AddressDisplayFormat", "地址 {0}: {1}", addr, display));
        AddDebugEntry("Info", LF("FcReadEntryFormat", "FC{0:D2} {1} {2} x{3}", 2, L("ModbusReadDiscreteInput", "读离散输入"), addr, length),
            functionCode: 2, requestFrame: "Tx: " + reqFrame, responseFrame: "Rx: " + respFrame, detail: display);
    }

    private async Task ReadRegistersAsync(string addr, ushort length, int fc, string registerType)
    {
        // 根据数据类型确定每个值占用的寄存器数
        var registersPerValue = GetRegistersPerValue(SelectedDataType);
        // For example, Float with length 3 gives 3 × 2 = 6 registers. The frame shows quantity 6,
        // and the display still shows 3 values. The ushort cast keeps only the low 16 bits of the
        // product.
        ushort totalRegisters = (ushort)(length * registersPerValue);

        var startAddr = ParseAddress(addr);
        var reqFrame = BuildReadRequestFrame(fc: (byte)fc, startAddr, totalRegisters);

        ModbusDebugResult<byte[]> result;
        // Register reads go through the client's string-address API instead of the coil APIs. FC04
        // gets the "x=4;" prefix unless the text already starts with "x=" in any case, so "100"
        // becomes "x=4;100", while FC03 passes the text unchanged.
        if (fc == 4)
        {
            var readAddr = addr.StartsWith("x=", StringComparison.OrdinalIgnoreCase) ? addr : "x=4;" + addr;
            result = await TryReadSyncAsync(() => _client!.ReadModbus(readAddr, totalRegisters));
        }
        else
        {
            result = await TryReadSyncAsync(() => _client!.ReadModbus(addr, totalRegisters));
        }

        if (!result.IsSuccess)
        {
            StatusText = LF("ReadRegisterTypeFailedFormat", "读{0}失败: {1}", registerType, result.Message);
            AddDebugEntry("Error", LF("FcReadFailedFormat", "FC{0:D2} {1} {2} x{3} 失败: {4}", fc, LF("ReadRegisterTypeFormat", "读{0}", registerType), addr, length, result.Message),
                functionCode: fc, requestFrame: "Tx: " + reqFrame);
            return;
        }

        // Raw big-endian register bytes as returned; the display and the response frame are both
        // built from this one array.
        var bytes = result.Content!;
        // Formats `length` values of the selected type; values past the end of the returned bytes
        // show as "N/A".
        var display = FormatRegisterValues(bytes, length, SelectedDataType);
        var respFrame = BuildReadRegisterResponseFrame(fc: (byte)fc, bytes);
        StatusText = TruncateStatus(LF("AddressDisplayFormat", "地址 {0}: {1}", addr, display));
        AddDebugEntry("Info", LF("FcReadEntryDataTypeFormat", "FC{0:D2} {1} {2} x{3} ({4})", fc, LF("ReadRegisterTypeFormat", "读{0}", registerType), addr, length, SelectedDataType),
            functionCode: fc, requestFrame: "Tx: " + reqFrame, responseFrame: "Rx: " + respFrame, detail: display);
    }

    #endregion

    #region Write Operations

    /// <summary>
    /// Same guard and dispatch pattern as ReadAsync; each branch reads WriteValue and Address
    /// itself.
    /// </summary>
    public async Task WriteAsync()
    {
        if (_client == null || !IsConnected) return;

        try
        {
            switch (_selectedWriteFunctionCodeItem.Code)
            {
                case ModbusFunctionCode.WriteSingleCoil:
                    await WriteSingleCoilAsync();
                    break;

                case ModbusFunctionCode.WriteSingleRegister:
                    await WriteSingleRegisterAsync();
                    break;

                case ModbusFunctionCode.WriteMultipleCoils:
                    await WriteMultipleCoilsAsync();
                    break;

                case ModbusFunctionCode.WriteMultipleRegisters:
                    await WriteMultipleRegistersAsync();
                    break;
            }
        }
        catch (Exception ex)
        {
            StatusText = LF("WriteExceptionColonFormat", "写入异常: {0}", ex.Message);
            AddDebugEntry("Error", LF("WriteExceptionColonFormat", "写入异常: {0}", ex.Message), (int)_selectedWriteFunctionCodeItem.Code);
        }
    }

    private async Task WriteSingleCoilAsync()
    {
        // The value is validated before the address is parsed, so bad input reports a value error
        // even when the address is also invalid.
        if (!TryParseBool(WriteValue, out var coilValue))
        {
            StatusText = L("InvalidWriteBoolValue", "写入值无效，请输入 0/1 或 true/false");
            AddDebugEntry("Error", L("InvalidWriteBoolValue", "写入值无效，请输入 0/1 或 true/false"), functionCode: (int)ModbusFunctionCode.WriteSingleCoil);
            return;
        }
        var startAddr = ParseAddress(Address);
        // In FC05, coil on is encoded as FF 00 and off as 00 00.
        var reqFrame = BuildWriteSingleCoilFrame(startAddr, coilValue);
        var result = await TryWriteAsync(() => _client!.WriteSingleCoilAsync(startAddr, coilValue));
        if (!result.IsSuccess)
        {
            StatusText = LF("WriteSingleCoilFailedFormat", "写单线圈失败: {0}", result.Message);
            AddDebugEntry("Error", LF("FcWriteFailedFormat", "FC{0:D2} {1} {2} 失败: {3}", 5, L("ModbusWriteSingleCoil", "写单线圈"), Address, result.Message),
                functionCode: 5, requestFrame: "Tx: " + reqFrame);
            return;
        }

        StatusText = LF("AddressWriteValueSucceededFormat", "地址 {0} 写入 {1} 成功", Address, BoolText(coilValue));
        // The Rx column repeats the request text, transaction id included, because a Modbus FC05
        // response echoes its request.
        AddDebugEntry("Info", LF("FcWriteEntryFormat", "FC{0:D2} {1} {2} = {3}", 5, L("ModbusWriteSingleCoil", "写单线圈"), Address, BoolText(coilValue)),
            functionCode: 5, requestFrame: "Tx: " + reqFrame, responseFrame: "Rx: " + reqFrame);
    }

    private async Task WriteSingleRegisterAsync()
    {
        // On failure the method returns null and sets a localized message, which becomes both the
        // status and the log entry.
        var writeBytes = TrySerializeValue(WriteValue, SelectedDataType, out var error);
        if (writeBytes == null) { StatusText = error; AddDebugEntry("Error", error, functionCode: 6); return; }

        // 如果字节数超过 2，需要写多个寄存器
        if (writeBytes.Length > 2)
        {
            await WriteMultipleRegistersWithBytesAsync(writeBytes);
            return;
        }

        var startAddr = ParseAddress(Address);
        // Rebuilds the register from its two big-endian bytes, so bytes 01 2C become 0x012C (300).
        ushort valUInt16 = (ushort)((writeBytes[0] << 8) | writeBytes[1]);
        var reqFrame = BuildWriteSingleRegisterFrame(startAddr, valUInt16);
        var result = await TryWriteAsync(() => _client!.WriteSingleRegisterAsync(startAddr, valUInt16));
        if (!result.IsSuccess)
        {
            StatusText = LF("WriteSingleRegisterFailedFormat", "写单寄存器失败: {0}", result.Message);
            AddDebugEntry("Error", LF("FcWriteFailedFormat", "FC{0:D2} {1} {2} 失败: {3}", 6, L("ModbusWriteSingleRegister", "写单寄存器"), Address, result.Message),
                functionCode: 6, requestFrame: "Tx: " + reqFrame);
            return;
        }

        StatusText = LF("AddressWriteValueSucceededFormat", "地址 {0} 写入 {1} 成功", Address, WriteValue);
        // As with FC05, the Rx column reuses the request frame because an FC06 response echoes the
        // request.
        AddDebugEntry("Info", LF("FcWriteEntryDataTypeFormat", "FC{0:D2} {1} {2} = {3} ({4})", 6, L("ModbusWriteSingleRegister", "写单寄存器"), Address, WriteValue, SelectedDataType),
            functionCode: 6, requestFrame: "Tx: " + reqFrame, responseFrame: "Rx: " + reqFrame);
    }

    private async Task WriteMultipleCoilsAsync()
    {
        // Commas, spaces and semicolons all separate values here, so "1,0 1;0" gives four coils.
        var parts = WriteValue.Split([',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries);
        var boolValues = new bool[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            // Parses straight into the array slot; the first bad entry stops the write and is
            // reported by its 1-based position.
            if (!TryParseBool(parts[i].Trim(), out boolValues[i]))
            {
                StatusText = LF("InvalidNthBoolValueFormat", "第 {0} 个值无效，请输入 0/1 或 true/false", i + 1);
                AddDebugEntry("Error", LF("InvalidNthValueWithValueFormat", "第 {0} 个值无效: {1}", i + 1, parts[i]), functionCode: 15);
                return;
            }
        }

        var startAddr = ParseAddress(Address);
        var reqFrame = BuildWriteMultipleCoilsFrame(startAddr, boolValues);
        var result = await TryWriteAsync(() => _client!.WriteMultipleCoilsAsync(startAddr, boolValues));
        if (!result.IsSuccess)
        {
            StatusText = LF("WriteMultipleCoilsFailedFormat", "写多线圈失败: {0}", result.Message);
            AddDebugEntry("Error", LF("FcWriteMultipleFailedFormat", "FC{0:D2} {1} {2} x{3} 失败: {4}", 15, L("ModbusWriteMultipleCoils", "写多线圈"), Address, boolValues.Length, result.Message),
                functionCode: 15, requestFrame: "Tx: " + reqFrame);
            return;
        }

        var display = string.Join(", ", boolValues.Select(BoolText));
        // The FC15 response only echoes the start address and coil count, so it is rebuilt from
        // those two values.
        var respFrame = BuildWriteMultipleResponseFrame(fc: 15, startAddr, (ushort)boolValues.Length);
        StatusText = LF("AddressWriteCoilsSucceededFormat", "地址 {0} 写入 {1} 个线圈成功", Address, boolValues.Length);
        AddDebugEntry("Info", LF("FcWriteMultipleEntryFormat", "FC{0:D2} {1} {2} x{3}: {4}", 15, L("ModbusWriteMultipleCoils", "写多线圈"), Address, boolValues.Length, display),
            functionCode: 15, requestFrame: "Tx: " + reqFrame, responseFrame: "Rx: " + respFrame);
    }

    private async Task WriteMultipleRegistersAsync()
    {
        // Splits WriteValue into several typed values, or one hex or string value, and
        // concatenates their big-endian bytes.
        var writeBytes = TrySerializeValues(WriteValue, SelectedDataType, out var error);
        if (writeBytes == null) { StatusText = error; AddDebugEntry("Error", error, functionCode: 16); return; }

        await WriteMultipleRegistersWithBytesAsync(writeBytes);
    }

    /// <summary>
    /// Shared by FC16 and by FC06 values wider than one register.
    /// </summary>
    private async Task WriteMultipleRegistersWithBytesAsync(byte[] writeBytes)
    {
        var startAddr = ParseAddress(Address);
        // The register count is the byte count halved with integer division, so 8 bytes (one
        // Double) become 4 registers.
        var registerCount = (ushort)(writeBytes.Length / 2);
        var reqFrame = BuildWriteMultipleRegistersFrame(startAddr, registerCount, writeBytes);
        // Writes through the string-address API with the raw Address text, while the logged frame
        // uses the parsed numeric address.
        var result = await TryWriteSyncAsync(() => _client!.WriteModbus(Address, writeBytes));
        if (!result.IsSuccess)
        {
            StatusText = LF("WriteMultipleRegistersFailedFormat", "写多寄存器失败: {0}", result.Message);
            AddDebugEntry("Error", LF("FcWriteMultipleFailedFormat", "FC{0:D2} {1} {2} x{3} 失败: {4}", 16, L("ModbusWriteMultipleRegisters", "写多寄存器"), Address, registerCount, result.Message),
                functionCode: 16, requestFrame: "Tx: " + reqFrame);
            return;
        }

        var respFrame = BuildWriteMultipleResponseFrame(fc: 16, startAddr, registerCount);
        StatusText = LF("AddressWriteRegistersSucceededFormat", "地址 {0} 写入成功 ({1} 寄存器, {2} 字节)", Address, registerCount, writeBytes.Length);
        // The log shows the typed input text and data type next to the register count, so the
        // entry can be matched against the hex frame.
        AddDebugEntry("Info", LF("FcWriteRegistersEntryFormat", "FC{0:D2} {1} {2} = {3} ({4}, {5}寄存器)", 16, L("ModbusWriteMultipleRegisters", "写多寄存器"), Address, WriteValue, SelectedDataType, registerCount),
            functionCode: 16, requestFrame: "Tx: " + reqFrame, responseFrame: "Rx: " + respFrame);
    }

    #endregion

    #region Frame Construction

    /// <summary>
    /// Only the text after the last ';' is parsed as the numeric start address, so "s=2;x=4;100"
    /// gives 100. Empty, non-numeric or out-of-range text, such as "70000", throws, which the read
    /// and write commands report as an exception. The string APIs still receive the raw Address
    /// text.
    /// </summary>
    private static ushort ParseAddress(string addr)
    {
        var semi = addr.LastIndexOf(';');
        var part = semi >= 0 ? addr.Substring(semi + 1) : addr;
        return ushort.TryParse(part.Trim(), out var v) ? v : throw new FormatException($"{L("InvalidAddress", "地址无效")}: {addr}");
    }

    /// <summary>
    /// Post-increment, so the first frame gets id 0 and the stored counter moves on by one.
    /// </summary>
    private static ushort NextTransactionId() => _transactionId++;

    /// <summary>
    /// These ids exist only in the logged frame text. Every request header takes a fresh id, and
    /// the response header repeats it, as a real Modbus response does.
    /// </summary>
    private byte[] BuildMbapHeader(ushort length, bool isResponse = false)
    {
        // Each request builder takes a new id and stores it, and each response builder reuses the
        // stored id. A response frame must therefore be built after its own request frame and
        // before the next one.
        var transId = isResponse ? _requestTransactionId : _requestTransactionId = NextTransactionId();
        // The 7-byte MBAP header holds the transaction id (high, low), a protocol id of 0, the
        // length (high, low) and the unit id. The length counts the unit id plus the PDU.
        return new byte[]
        {
            (byte)(transId >> 8), (byte)(transId & 0xFF),
            0x00, 0x00,
            (byte)(length >> 8), (byte)(length & 0xFF),
            (byte)SlaveId
        };
    }

    private string BuildReadRequestFrame(byte fc, ushort startAddr, ushort quantity)
    {
        // Length 6 is the unit id plus the 5-byte PDU (function code, start address, quantity), so
        // address 100 and quantity 2 on FC03 log as "00 01 00 00 00 06 01 | 03 00 64 00 02".
        var mbap = BuildMbapHeader(6);
        var pdu = new byte[]
        {
            fc,
            (byte)(startAddr >> 8), (byte)(startAddr & 0xFF),
            (byte)(quantity >> 8), (byte)(quantity & 0xFF)
        };
        return FormatFrame(mbap, pdu);
    }

    private string BuildReadBoolResponseFrame(byte fc, bool[] values)
    {
        // Bits are packed least-significant first, eight per byte. Ten values take 2 bytes, and
        // value 9 lands in byte 1, bit 1.
        var byteCount = (values.Length + 7) / 8;
        var data = new byte[byteCount];
        for (var i = 0; i < values.Length; i++)
            if (values[i]) data[i / 8] |= (byte)(1 << (i % 8));

        // The length 3 + byteCount covers the unit id, function code, byte-count field and the
        // packed data.
        var mbap = BuildMbapHeader((ushort)(3 + byteCount), isResponse: true);
        var pdu = new byte[2 + byteCount];
        pdu[0] = fc;
        pdu[1] = (byte)byteCount;
        Buffer.BlockCopy(data, 0, pdu, 2, byteCount);
        return FormatFrame(mbap, pdu);
    }

    private string BuildReadRegisterResponseFrame(byte fc, byte[] data)
    {
        var mbap = BuildMbapHeader((ushort)(3 + data.Length), isResponse: true);
        var pdu = new byte[2 + data.Length];
        pdu[0] = fc;
        // The byte-count field is the length of the returned data cast to one byte, as the
        // FC03/FC04 response layout expects.
        pdu[1] = (byte)data.Length;
        Buffer.BlockCopy(data, 0, pdu, 2, data.Length);
        return FormatFrame(mbap, pdu);
    }

    private string BuildWriteSingleCoilFrame(ushort startAddr, bool value)
    {
        var mbap = BuildMbapHeader(6);
        var pdu = new byte[]
        {
            0x05,
            (byte)(startAddr >> 8), (byte)(startAddr & 0xFF),
            value ? (byte)0xFF : (byte)0x00, 0x00
        };
        return FormatFrame(mbap, pdu);
    }

    private string BuildWriteSingleRegisterFrame(ushort startAddr, ushort value)
    {
        var mbap = BuildMbapHeader(6);
        var pdu = new byte[]
        {
            0x06,
            (byte)(startAddr >> 8), (byte)(startAddr & 0xFF),
            (byte)(value >> 8), (byte)(value & 0xFF)
        };
        return FormatFrame(mbap, pdu);
    }

    private string BuildWriteMultipleCoilsFrame(ushort startAddr, bool[] values)
    {
        // Uses the same LSB-first packing as the bit-read response, so 10 coils take 2 data bytes.
        var byteCount = (values.Length + 7) / 8;
        var data = new byte[byteCount];
        for (var i = 0; i < values.Length; i++)
            if (values[i]) data[i / 8] |= (byte)(1 << (i % 8));

        // 7 + byteCount covers the unit id, function code, address (2), quantity (2) and byte
        // count (1); for 10 coils the length is 9.
        var mbap = BuildMbapHeader((ushort)(7 + byteCount));
        var pdu = new byte[6 + byteCount];
        pdu[0] = 0x0F;
        pdu[1] = (byte)(startAddr >> 8);
        pdu[2] = (byte)(startAddr & 0xFF);
        pdu[3] = (byte)(values.Length >> 8);
        pdu[4] = (byte)(values.Length & 0xFF);
        pdu[5] = (byte)byteCount;
        Buffer.BlockCopy(data, 0, pdu, 6, byteCount);
        return FormatFrame(mbap, pdu);
    }

    private string BuildWriteMultipleRegistersFrame(ushort startAddr, ushort registerCount, byte[] data)
    {
        // The data is expected already in big-endian register order, as the serializers produce
        // it, and is copied after the 6-byte PDU prefix.
        byte byteCount = (byte)data.Length;
        var mbap = BuildMbapHeader((ushort)(7 + byteCount));
        var pdu = new byte[6 + byteCount];
        pdu[0] = 0x10;
        pdu[1] = (byte)(startAddr >> 8);
        pdu[2] = (byte)(startAddr & 0xFF);
        pdu[3] = (byte)(registerCount >> 8);
        pdu[4] = (byte)(registerCount & 0xFF);
        pdu[5] = byteCount;
        Buffer.BlockCopy(data, 0, pdu, 6, byteCount);
        return FormatFrame(mbap, pdu);
    }

    /// <summary>
    /// The FC15 and FC16 responses echo the start address and quantity, so the PDU is always 5
    /// bytes and the MBAP length is 6.
    /// </summary>
    private string BuildWriteMultipleResponseFrame(byte fc, ushort startAddr, ushort quantity)
    {
        var mbap = BuildMbapHeader(6, isResponse: true);
        var pdu = new byte[]
        {
            fc,
            (byte)(startAddr >> 8), (byte)(startAddr & 0xFF),
            (byte)(quantity >> 8), (byte)(quantity & 0xFF)
        };
        return FormatFrame(mbap, pdu);
    }

    /// <summary>
    /// BitConverter.ToString gives "00-01" style text; the dashes become spaces, and " | "
    /// separates the header from the PDU.
    /// </summary>
    private static string FormatFrame(byte[] mbap, byte[] pdu)
    {
        var mbapHex = BitConverter.ToString(mbap).Replace('-', ' ');
        var pduHex = BitConverter.ToString(pdu).Replace('-', ' ');
        return mbapHex + " | " + pduHex;
    }

    #endregion

    #region Data Formatting

    /// <summary>
    /// Sets how many 16-bit registers one value takes. For String and Hex the read length counts
    /// registers directly, so reading a String with length 5 returns 10 bytes.
    /// </summary>
    private static int GetRegistersPerValue(ModbusDataType dataType) => dataType switch
    {
        ModbusDataType.Bool => 1,
        ModbusDataType.UInt16 or ModbusDataType.Int16 => 1,
        ModbusDataType.UInt32 or ModbusDataType.Int32 or ModbusDataType.Float => 2,
        ModbusDataType.Double => 4,
        ModbusDataType.Hex => 1,
        ModbusDataType.String => 1,
        _ => 1
    };

    /// <summary>
    /// Values are decoded big-endian, with the first register as the high word, one slice of
    /// bytesPerValue per value.
    /// </summary>
    private static string FormatRegisterValues(byte[] bytes, int count, ModbusDataType dataType)
    {
        if (dataType == ModbusDataType.String)
        {
            // Strings ignore count: all returned bytes are decoded as ASCII and trailing NUL
            // padding is dropped.
            var str = System.Text.Encoding.ASCII.GetString(bytes).TrimEnd('\0');
            return $"\"{str}\"";
        }

        var lines = new string[count];
        var bytesPerValue = GetRegistersPerValue(dataType) * 2;

        for (var i = 0; i < count; i++)
        {
            var offset = i * bytesPerValue;
            // A short response does not throw; each value that does not fit completely becomes
            // "N/A".
            if (offset + bytesPerValue > bytes.Length)
            {
                lines[i] = "N/A";
                continue;
            }

            // Bool treats any nonzero register as "1". Hex and unlisted types show the raw bytes
            // of each register.
            lines[i] = dataType switch
            {
                ModbusDataType.Bool => (bytes[offset] << 8 | bytes[offset + 1]) != 0 ? "1" : "0",
                ModbusDataType.UInt16 => FormatUInt16(bytes, offset),
                ModbusDataType.Int16 => FormatInt16(bytes, offset),
                ModbusDataType.UInt32 => FormatUInt32(bytes, offset),
                ModbusDataType.Int32 => FormatInt32(bytes, offset),
                ModbusDataType.Float => FormatFloat(bytes, offset),
                ModbusDataType.Double => FormatDouble(bytes, offset),
                ModbusDataType.Hex => BitConverter.ToString(bytes, offset, bytesPerValue).Replace('-', ' '),
                _ => BitConverter.ToString(bytes, offset, bytesPerValue).Replace('-', ' '),
            };
        }
        return string.Join(", ", lines);
    }

    private static string FormatUInt16(byte[] bytes, int offset)
    {
        // For example, bytes 01 2C give "300 (0x012C)".
        var v = (ushort)(bytes[offset] << 8 | bytes[offset + 1]);
        return $"{v} (0x{v:X4})";
    }
    private static string FormatInt16(byte[] bytes, int offset)
    {
        // The cast to short keeps the sign, so FF FE gives "-2 (0xFFFE)".
        var v = (short)(bytes[offset] << 8 | bytes[offset + 1]);
        return $"{v} (0x{(ushort)v:X4})";
    }
    private static string FormatUInt32(byte[] bytes, int offset)
    {
        // For example, 00 01 00 00 gives 65536 (0x00010000).
        var v = (uint)bytes[offset] << 24 | (uint)bytes[offset + 1] << 16 | (uint)bytes[offset + 2] << 8 | bytes[offset + 3];
        return $"{v} (0x{v:X8})";
    }
    private static string FormatInt32(byte[] bytes, int offset)
    {
        // Shifting a byte left by 24 into an int sets the sign bit directly, so 80 00 00 00 gives
        // int.MinValue.
        var v = bytes[offset] << 24 | bytes[offset + 1] << 16 | bytes[offset + 2] << 8 | bytes[offset + 3];
        return $"{v} (0x{(uint)v:X8})";
    }
    private static string FormatFloat(byte[] bytes, int offset)
    {
        // The big-endian wire bytes are reversed into the little-endian order BitConverter reads
        // on a little-endian host; for example, 41 20 00 00 gives 10.
        var reversed = new[] { bytes[offset + 3], bytes[offset + 2], bytes[offset + 1], bytes[offset] };
        var f = BitConverter.ToSingle(reversed, 0);
        return $"{f:G7}";
    }
    private static string FormatDouble(byte[] bytes, int offset)
    {
        // Same reversal for 8 bytes, so the four registers read as one big-endian IEEE double; G15
        // keeps up to 15 significant digits.
        var reversed = new[] { bytes[offset + 7], bytes[offset + 6], bytes[offset + 5], bytes[offset + 4],
                               bytes[offset + 3], bytes[offset + 2], bytes[offset + 1], bytes[offset + 0] };
        var d = BitConverter.ToDouble(reversed, 0);
        return $"{d:G15}";
    }

    /// <summary>
    /// Returns big-endian bytes, or null with a localized message in error. On success error is
    /// left empty.
    /// </summary>
    private static byte[]? TrySerializeValue(string text, ModbusDataType dataType, out string error)
    {
        error = string.Empty;
        text = text.Trim();
        switch (dataType)
        {
            case ModbusDataType.UInt16:
                if (ushort.TryParse(text, out var u16))
                    return [(byte)(u16 >> 8), (byte)(u16 & 0xFF)];
                error = L("InvalidUInt16Value", "值无效，请输入 0~65535 的整数"); return null;

            case ModbusDataType.Int16:
                if (short.TryParse(text, out var s16))
                { var v = (ushort)s16; return [(byte)(v >> 8), (byte)(v & 0xFF)]; }
                error = L("InvalidInt16Value", "值无效，请输入 -32768~32767 的整数"); return null;

            case ModbusDataType.UInt32:
                if (uint.TryParse(text, out var u32))
                    return [(byte)(u32 >> 24), (byte)(u32 >> 16), (byte)(u32 >> 8), (byte)(u32 & 0xFF)];
                error = L("InvalidUInt32Value", "值无效，请输入无符号 32 位整数"); return null;

            case ModbusDataType.Int32:
                if (int.TryParse(text, out var s32))
                { var v = (uint)s32; return [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)(v & 0xFF)]; }
                error = L("InvalidInt32Value", "值无效，请输入有符号 32 位整数"); return null;

            case ModbusDataType.Float:
                // Parses with the invariant culture, so the decimal separator is always '.'
                // whatever the UI culture.
                if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var f))
                {
                    var bytes = BitConverter.GetBytes(f);
                    // Reorders the host bytes into big-endian, so 10.0 becomes 41 20 00 00.
                    return [bytes[3], bytes[2], bytes[1], bytes[0]];
                }
                error = L("InvalidFloatValue", "值无效，请输入浮点数"); return null;

            case ModbusDataType.Double:
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                {
                    var bytes = BitConverter.GetBytes(d);
                    return [bytes[7], bytes[6], bytes[5], bytes[4], bytes[3], bytes[2], bytes[1], bytes[0]];
                }
                error = L("InvalidDoubleValue", "值无效，请输入双精度浮点数"); return null;

            case ModbusDataType.Hex:
                try
                {
                    // Spaces and dashes are removed first, so "00 1A-2B" becomes "001A2B" and then
                    // bytes 00 1A 2B. Non-hex characters make Convert.ToByte throw, which the
                    // catch turns into a format error.
                    var hexStr = text.Replace(" ", "").Replace("-", "");
                    if (hexStr.Length % 2 != 0) { error = L("InvalidHexEvenLength", "十六进制字符串长度必须为偶数"); return null; }
                    return Enumerable.Range(0, hexStr.Length / 2)
                        .Select(i => Convert.ToByte(hexStr.Substring(i * 2, 2), 16)).ToArray();
                }
                catch { error = L("InvalidHexFormat", "十六进制格式无效，如: 00 1A 2B"); return null; }

            case ModbusDataType.String:
                // Encoding.ASCII replaces characters outside ASCII with '?'. An odd length is
                // padded with one zero byte, so "ABC" becomes 41 42 43 00. Empty text gives an
                // empty array and no error.
                var strBytes = System.Text.Encoding.ASCII.GetBytes(text);
                var pad = ((strBytes.Length % 2) == 0) ? strBytes.Length : strBytes.Length + 1;
                Array.Resize(ref strBytes, pad);
                return strBytes;

            default:
                error = L("UnsupportedDataType", "不支持的数据类型"); return null;
        }
    }

    private static byte[]? TrySerializeValues(string text, ModbusDataType dataType, out string error)
    {
        error = string.Empty;
        // Hex and String are always treated as a single value, so commas stay part of a string and
        // make hex parsing fail.
        if (dataType == ModbusDataType.Hex || dataType == ModbusDataType.String)
            return TrySerializeValue(text, dataType, out error);

        // Only commas and semicolons separate values here, not spaces, so "1, 2;3" gives three
        // values.
        var parts = text.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries);
        var result = new byte[0];
        for (var i = 0; i < parts.Length; i++)
        {
            var bytes = TrySerializeValue(parts[i].Trim(), dataType, out error);
            // Wraps the inner message with the 1-based position of the bad entry, and no bytes are
            // returned.
            if (bytes == null) { error = LF("NthValueParseFailedFormat", "第 {0} 个值解析失败: {1}", i + 1, error); return null; }
            // Appends each value's bytes in input order, so UInt16 values "1,2" give 00 01 00 02.
            var combined = new byte[result.Length + bytes.Length];
            Buffer.BlockCopy(result, 0, combined, 0, result.Length);
            Buffer.BlockCopy(bytes, 0, combined, result.Length, bytes.Length);
            result = combined;
        }
        // Input with only separators or whitespace has no parts and is rejected here.
        if (result.Length == 0) { error = L("EnterAtLeastOneValue", "请输入至少一个值"); return null; }
        return result;
    }

    #endregion

    #region Bool Parsing / Formatting

    /// <summary>
    /// Matching is case-insensitive after trimming, so "ON" is valid and true. Unrecognized text
    /// sets false, and only the return value tells it apart from a real "0".
    /// </summary>
    private static bool TryParseBool(string text, out bool value)
    {
        text = text.Trim().ToLowerInvariant();
        value = text switch
        {
            "1" or "true" or "on" => true,
            "0" or "false" or "off" => false,
            _ => false,
        };
        return text is "0" or "1" or "true" or "false" or "on" or "off";
    }

    private static string BoolText(bool value) => value ? "1" : "0";
    private static string FormatBoolArray(bool[] values) => string.Join(" ", values.Select(v => v ? "1" : "0"));
    /// <summary>
    /// Every key gets the "Comm." prefix before lookup, and the Chinese text is used when no
    /// translation is found.
    /// </summary>
    private static string L(string key, string fallback) => Loc.T("Comm." + key, fallback);
    /// <summary>
    /// Formats with the current UI culture, so each fallback's placeholders must line up with the
    /// arguments passed.
    /// </summary>
    private static string LF(string key, string fallback, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, L(key, fallback), args);

    #endregion

    #region UI Helpers

    /// <summary>
    /// Clears the log and the status text only; the client and connection state stay as they are.
    /// </summary>
    private void ClearHistory()
    {
        DebugEntries.Clear();
        StatusText = string.Empty;
    }

    /// <summary>
    /// Goes through RunOnUiThread, so a caller on any thread can add entries to the bound
    /// collection. Timestamps use local time.
    /// </summary>
    private void AddDebugEntry(string level, string message, int functionCode, string requestFrame = "", string responseFrame = "", string detail = "")
    {
        RunOnUiThread(() => DebugEntries.Add(new CommDebugEntryViewModel
        {
            Timestamp = DateTime.Now,
            Level = level,
            Message = message,
            FunctionCode = functionCode,
            RequestFrame = requestFrame,
            ResponseFrame = responseFrame,
            Detail = detail,
        }));
    }

    /// <summary>
    /// Keeps long read displays from overflowing the status bar: a 100-character text becomes its
    /// first 80 characters plus "...".
    /// </summary>
    private static string TruncateStatus(string text, int maxLength = 80) =>
        text.Length <= maxLength ? text : text[..maxLength] + "...";

    /// <summary>
    /// Clear is left out because its CanExecute never changes.
    /// </summary>
    private void RaiseAllCommandStates()
    {
        (ConnectCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (DisconnectCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ReadCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (WriteCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// With no WPF Application, or when already on the UI thread, the action runs inline. Otherwise
    /// Invoke blocks the caller until the UI thread has run it.
    /// </summary>
    private void RunOnUiThread(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess()) { action(); return; }
        dispatcher.Invoke(action);
    }

    #endregion

    /// <summary>
    /// Disposes the client without calling DisconnectAsync first and sets the state to
    /// disconnected; no log entry is written.
    /// </summary>
    public void Dispose()
    {
        _client?.Dispose();
        _client = null;
        IsConnected = false;
    }
}
