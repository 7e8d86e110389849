/*
 * Backs a PLC debug screen where the user picks a channel, brand and model, connects through a
 * driver channel made by PlcClientFactory, and reads or writes one address or a batch. Selection
 * cascades: SelectedChannel runs ApplyChannel, which sets SelectedBrand; that runs RefreshModels,
 * which sets SelectedModel; and ApplyModel then rebuilds DataTypes and picks SelectedDataType.
 * Connect, read and write put their blocking driver calls on the thread pool through Task.Run and
 * share the _client field with the UI thread. ReadCore and WriteCore report per-address results
 * from that background thread, so AddDebugEntry and AddBatchResult pass their collection changes
 * through RunOnUiThread. Whenever connection or model state changes, RaiseCommandStates makes the
 * commands re-check whether they can run.
 */
#nullable enable

using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Input;
using Prism.Events;
using CommunityToolkit.Mvvm.ComponentModel;
using SDM.Core.Abstractions;
using SDM.Plugin.SDK.Registration;
using SDM.UI.Foundation.Mvvm;
using SDM.Communication.Plc;
using Plugin.Platform.Communication.Models;
using Plugin.Platform.Communication.Services;

namespace Plugin.Platform.Communication.Wpf.ViewModels;

/// <summary>
/// PLC 设备调试 ViewModel。
/// </summary>
[Singleton]
public sealed partial class PlcDebugViewModel : SDM.UI.Foundation.Mvvm.ObservableObject, IDisposable
{
    private readonly ILogService _logger;
    /// <summary>
    /// Supplies the brand list once at construction and the model list for each selected brand.
    /// </summary>
    private readonly PlcDriverRegistry _registry;
    private readonly PlcClientFactory _clientFactory;
    private readonly PlcChannelResolver _channelResolver;

    /// <summary>
    /// CommunityToolkit generates public properties from these fields (Host, Port and so on).
    /// BuildOptions copies them into each connection, and ApplyChannel or ApplyModel overwrite
    /// them. Port stays 0 until a channel or model sets it.
    /// </summary>
    [ObservableProperty] private string _host = "127.0.0.1";
    [ObservableProperty] private int _port;
    [ObservableProperty] private int _connectTimeoutMs = 5000;
    [ObservableProperty] private int _receiveTimeoutMs = 5000;
    [ObservableProperty] private int _station = 1;
    [ObservableProperty] private int _rack;
    [ObservableProperty] private int _slot = 1;
    [ObservableProperty] private string _cpuType = string.Empty;
    [ObservableProperty] private PlcDataType _selectedDataType = PlcDataType.Int16;
    /// <summary>
    /// Used only for String and ByteArray reads, where ReadSingle raises it to at least 1 before
    /// casting it to ushort.
    /// </summary>
    [ObservableProperty] private int _readLength = 1;

    private string _address = "D100";
    private string _writeValue = "0";
    private string _statusText = L("Disconnected", "未连接");
    private PlcChannelDef? _selectedChannel;
    private PlcBrandDef? _selectedBrand;
    private PlcModelDef? _selectedModel;
    /// <summary>
    /// The live driver channel. It is null whenever no connection exists: ConnectAsync sets it and
    /// DisconnectCoreAsync clears it.
    /// </summary>
    private IPlcChannel? _client;
    private bool _isConnected;
    private bool _isConnecting;
    private bool _batchMode;

    public PlcDebugViewModel(
        ILogService logger,
        PlcDriverRegistry registry,
        PlcClientFactory clientFactory,
        PlcChannelResolver channelResolver)
    {
        _logger = logger;
        _registry = registry;
        _clientFactory = clientFactory;
        _channelResolver = channelResolver;

        Channels = new ObservableCollection<PlcChannelDef>();
        // Brands are loaded once here; RefreshChannels reloads channels but never brands.
        Brands = new ObservableCollection<PlcBrandDef>(_registry.Brands);
        Models = new ObservableCollection<PlcModelDef>();
        DataTypes = new ObservableCollection<PlcDataType>();
        DebugEntries = new ObservableCollection<CommDebugEntryViewModel>();
        BatchResults = new ObservableCollection<PlcBatchResultItem>();

        // Can-execute state is only re-evaluated when RaiseCommandStates runs, so each flag these
        // lambdas read must raise it when it changes.
        ConnectCommand = new RelayCommand(async _ => await ConnectAsync(), _ => !_isConnected && !_isConnecting && _selectedModel is not null);
        // Stays enabled while a client exists but is not yet connected, so a connect attempt in
        // progress can be cancelled by tearing down the client.
        DisconnectCommand = new RelayCommand(async _ => await DisconnectAsync(), _ => _isConnected || _client is not null);
        ReadCommand = new RelayCommand(async _ => await ReadAsync(), _ => _isConnected && _selectedModel is not null);
        WriteCommand = new RelayCommand(async _ => await WriteAsync(), _ => _isConnected && _selectedModel is not null);
        ClearCommand = new RelayCommand(_ => ClearHistory());

        // Starts the selection cascade, so Models, DataTypes and the connection fields are filled
        // before the view first binds.
        RefreshChannels();
    }

    public ObservableCollection<PlcChannelDef> Channels { get; }
    public ObservableCollection<PlcBrandDef> Brands { get; }
    public ObservableCollection<PlcModelDef> Models { get; }
    public ObservableCollection<PlcDataType> DataTypes { get; }
    public ObservableCollection<CommDebugEntryViewModel> DebugEntries { get; }
    public ObservableCollection<PlcBatchResultItem> BatchResults { get; }

    public ICommand ConnectCommand { get; }
    public ICommand DisconnectCommand { get; }
    public ICommand ReadCommand { get; }
    public ICommand WriteCommand { get; }
    public ICommand ClearCommand { get; }

    public PlcChannelDef? SelectedChannel
    {
        get => _selectedChannel;
        set
        {
            // Returns early when SetProperty reports no change, so setting the same channel again
            // does not overwrite the connection fields the user has edited.
            if (!SetProperty(ref _selectedChannel, value)) return;
            OnPropertyChanged(nameof(HasSelectedChannel));
            if (value != null)
            {
                // Clearing the selection leaves the current brand, model and settings in place.
                ApplyChannel(value);
            }
        }
    }

    public PlcBrandDef? SelectedBrand
    {
        get => _selectedBrand;
        set
        {
            if (!SetProperty(ref _selectedBrand, value)) return;
            OnPropertyChanged(nameof(SelectedBrandDisplayName));
            // RefreshModels always assigns SelectedModel, which in turn rebuilds DataTypes and
            // resets Address.
            RefreshModels();
        }
    }

    public PlcModelDef? SelectedModel
    {
        get => _selectedModel;
        set
        {
            if (!SetProperty(ref _selectedModel, value)) return;
            OnPropertyChanged(nameof(SelectedModelDisplayName));
            // ApplyModel runs even for null, so the model-dependent flags are still re-raised when
            // the model is cleared.
            ApplyModel(value);
            RaiseCommandStates();
        }
    }

    public string Address
    {
        get => _address;
        set
        {
            if (!SetProperty(ref _address, value)) return;
            // These computed properties depend on Address but are not tracked automatically, so
            // each one is raised by hand.
            OnPropertyChanged(nameof(BatchAddressCount));
            OnPropertyChanged(nameof(HasBatchWriteMismatch));
            OnPropertyChanged(nameof(BatchCountSummary));
        }
    }

    public string WriteValue
    {
        get => _writeValue;
        set
        {
            if (!SetProperty(ref _writeValue, value)) return;
            OnPropertyChanged(nameof(BatchWriteValueCount));
            OnPropertyChanged(nameof(HasBatchWriteMismatch));
            OnPropertyChanged(nameof(BatchCountSummary));
        }
    }

    public bool BatchMode
    {
        get => _batchMode;
        set
        {
            if (!SetProperty(ref _batchMode, value)) return;
            OnPropertyChanged(nameof(HasBatchWriteMismatch));
            OnPropertyChanged(nameof(BatchCountSummary));
        }
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public bool IsConnected
    {
        get => _isConnected;
        private set
        {
            if (!SetProperty(ref _isConnected, value)) return;
            RaiseCommandStates();
        }
    }

    public bool IsConnecting
    {
        get => _isConnecting;
        private set
        {
            if (!SetProperty(ref _isConnecting, value)) return;
            RaiseCommandStates();
        }
    }

    public bool RequiresStation => SelectedModel?.RequiresStation == true;
    public bool RequiresRackSlot => SelectedModel?.RequiresRackSlot == true;
    public string AddressHint => SelectedModel?.AddressHint ?? string.Empty;
    public bool SupportsWrite => SelectedModel?.SupportsWrite == true;
    public bool ShowCpuType => !string.IsNullOrWhiteSpace(CpuType);
    public string SelectedBrandDisplayName => SelectedBrand?.DisplayName ?? string.Empty;
    public string SelectedModelDisplayName => SelectedModel?.DisplayName ?? string.Empty;
    public int BatchAddressCount => SplitMultiValues(Address).Count;
    public int BatchWriteValueCount => SplitMultiValues(WriteValue).Count;
    /// <summary>
    /// Batch mode only; e.g. Address "D100,D101" with WriteValue "1" gives 2 against 1, so this is
    /// true.
    /// </summary>
    public bool HasBatchWriteMismatch => BatchMode && BatchAddressCount != BatchWriteValueCount;
    public string BatchCountSummary => LF("BatchCountSummaryFormat", "地址 {0} 行 / 值 {1} 行", BatchAddressCount, BatchWriteValueCount);
    /// <summary>
    /// Recomputed on every get and never raised by BatchResults itself, so code that changes
    /// BatchResults raises these names afterwards.
    /// </summary>
    public int BatchSuccessCount => BatchResults.Count(x => x.IsSuccess);
    public int BatchFailureCount => BatchResults.Count - BatchSuccessCount;
    public string BatchResultSummary => LF("BatchResultSummaryFormat", "成功 {0} / 失败 {1}", BatchSuccessCount, BatchFailureCount);
    public bool HasSelectedChannel => SelectedChannel is not null;

    public void RefreshChannels()
    {
        // The key is captured before Clear so the same channel can be re-selected among the
        // reloaded items by a case-insensitive key match. If no key matches, the default channel
        // is picked, and failing that the first one.
        var selectedChannelKey = _selectedChannel?.ChannelKey;
        Channels.Clear();
        foreach (var item in _channelResolver.GetChannels())
        {
            Channels.Add(item);
        }

        SelectedChannel = Channels.FirstOrDefault(x => string.Equals(x.ChannelKey, selectedChannelKey, StringComparison.OrdinalIgnoreCase))
                          ?? Channels.FirstOrDefault(x => x.IsDefault)
                          ?? Channels.FirstOrDefault();
        // With no channels, picking the first brand still fills Models, and because no channel is
        // set, ApplyModel takes Port and CpuType from the model's defaults.
        if (SelectedChannel == null)
        {
            SelectedBrand = Brands.FirstOrDefault();
        }
    }

    public async Task ConnectAsync()
    {
        if (_selectedModel is null) return;

        // Disables Connect for the duration, so a second click cannot start an overlapping
        // connect.
        IsConnecting = true;
        try
        {
            // Any earlier client is released first, then a new channel is built from the model's
            // driver key and a snapshot of the current fields.
            await DisconnectCoreAsync();
            _client = _clientFactory.CreateChannel(_selectedModel.DriverKey, BuildOptions());
            // The blocking Connect runs on the thread pool; the continuation resumes on the
            // caller's context before touching bindable state.
            var result = await Task.Run(() => ConnectCore());
            // A Disconnect during the connect has released the client, so the view stays
            // disconnected.
            if (result.IsSuccess && _client is not null)
            {
                IsConnected = true;
                StatusText = LF("ConnectedToFormat", "已连接 {0} ({1}:{2})", _selectedModel.DisplayName, Host, Port);
                AddDebugEntry("Info", LF("ConnectSucceededFormat", "连接成功：{0} {1}:{2}", _selectedModel.DisplayName, Host, Port));
            }
            else
            {
                IsConnected = false;
                StatusText = LF("ConnectFailedFormat", "连接失败：{0}", result.Message);
                AddDebugEntry("Error", LF("ConnectFailedFormat", "连接失败：{0}", result.Message));
            }
        }
        catch (Exception ex)
        {
            IsConnected = false;
            StatusText = LF("ConnectExceptionFormat", "连接异常：{0}", ex.Message);
            AddDebugEntry("Error", LF("ConnectExceptionFormat", "连接异常：{0}", ex.Message));
            _logger.Error("PLC 调试连接异常", ex);
        }
        finally
        {
            // Runs on success, failure and exception alike, so Connect becomes available again in
            // every case.
            IsConnecting = false;
        }
    }

    public async Task DisconnectAsync()
    {
        await DisconnectCoreAsync();
        // Always reports a disconnect, even when no client existed.
        StatusText = L("Disconnected", "已断开");
        AddDebugEntry("Info", L("DisconnectedConnection", "已断开连接"));
    }

    public async Task ReadAsync()
    {
        // Also guards a disconnect that happened after the command was enabled.
        if (_client is null || _selectedModel is null) return;

        try
        {
            // Earlier batch rows are cleared and the summaries re-raised before the background
            // read starts adding new rows through AddBatchResult.
            BatchResults.Clear();
            OnPropertyChanged(nameof(BatchSuccessCount));
            OnPropertyChanged(nameof(BatchFailureCount));
            OnPropertyChanged(nameof(BatchResultSummary));
            var result = await Task.Run(() => ReadCore());
            if (!result.IsSuccess)
            {
                StatusText = LF("ReadFailedFormat", "读取失败：{0}", result.Message);
                AddDebugEntry("Error", LF("ReadFailedFormat", "读取失败：{0}", result.Message));
                return;
            }

            StatusText = BatchMode ? L("BatchReadSucceeded", "批量读取成功") : LF("ReadSucceededValueFormat", "读取成功，值 ={0}", result.Content);
            if (BatchMode)
            {
                // In batch mode the content is the newline-joined "address=value" lines built by
                // ReadCore; each line becomes its own debug entry.
                foreach (var line in result.Content?.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries) ?? [])
                {
                    AddDebugEntry("Info", LF("ReadEntryFormat", "读取 {0}", line));
                }
            }
            else
            {
                AddDebugEntry("Info", LF("ReadAddressEntryFormat", "读取 {0} => {1}", Address, result.Content));
            }
        }
        catch (Exception ex)
        {
            StatusText = LF("ReadExceptionFormat", "读取异常：{0}", ex.Message);
            AddDebugEntry("Error", LF("ReadExceptionFormat", "读取异常：{0}", ex.Message));
            _logger.Error("PLC 调试读取异常", ex);
        }
    }

    public async Task WriteAsync()
    {
        // Same guard as ReadAsync: a missing client or model makes the write a no-op.
        if (_client is null || _selectedModel is null) return;

        try
        {
            BatchResults.Clear();
            OnPropertyChanged(nameof(BatchSuccessCount));
            OnPropertyChanged(nameof(BatchFailureCount));
            OnPropertyChanged(nameof(BatchResultSummary));
            var result = await Task.Run(() => WriteCore());
            if (!result.IsSuccess)
            {
                StatusText = LF("WriteFailedFormat", "写入失败：{0}", result.Message);
                AddDebugEntry("Error", LF("WriteFailedFormat", "写入失败：{0}", result.Message));
                return;
            }

            StatusText = BatchMode ? L("BatchWriteSucceeded", "批量写入成功") : LF("WriteSucceededAddressFormat", "写入成功，地址 ={0}", Address);
            if (BatchMode)
            {
                var addresses = SplitMultiValues(Address);
                var values = SplitMultiValues(WriteValue);
                // WriteCore has already rejected unequal counts, but both lists are split again
                // from the current properties, so the loop stops at the shorter one.
                for (var i = 0; i < Math.Min(addresses.Count, values.Count); i++)
                {
                    AddDebugEntry("Info", LF("WriteEntryFormat", "写入 {0} <= {1}", addresses[i], values[i]));
                }
            }
            else
            {
                AddDebugEntry("Info", LF("WriteEntryFormat", "写入 {0} <= {1}", Address, WriteValue));
            }
        }
        catch (Exception ex)
        {
            StatusText = LF("WriteExceptionFormat", "写入异常：{0}", ex.Message);
            AddDebugEntry("Error", LF("WriteExceptionFormat", "写入异常：{0}", ex.Message));
            _logger.Error("PLC 调试写入异常", ex);
        }
    }

    public void Dispose()
    {
        // Hands DisconnectCoreAsync to AsyncUi.FireAndForget, so Dispose returns without waiting
        // for the client to be released.
        AsyncUi.FireAndForget(DisconnectCoreAsync, "PlcDebug.Dispose");
    }

    private void RefreshModels()
    {
        Models.Clear();
        foreach (var model in _registry.GetModels(_selectedBrand?.BrandKey))
        {
            Models.Add(model);
        }

        // When the selected channel names a model, the entry with the same key (case-insensitive)
        // is chosen from the new list; otherwise the first model is taken.
        if (_selectedChannel?.Model is { } channelModel)
        {
            SelectedModel = Models.FirstOrDefault(x => string.Equals(x.ModelKey, channelModel.ModelKey, StringComparison.OrdinalIgnoreCase))
                            ?? Models.FirstOrDefault();
            return;
        }

        SelectedModel = Models.FirstOrDefault();
    }

    private void ApplyChannel(PlcChannelDef channel)
    {
        // If no brand matches the channel's brand key, the previous brand and its model list stay.
        var brand = Brands.FirstOrDefault(x => string.Equals(x.BrandKey, channel.BrandKey, StringComparison.OrdinalIgnoreCase));
        if (brand is not null)
        {
            SelectedBrand = brand;
        }

        if (channel.Model is not null)
        {
            // Prefers the instance from Models so a list selector can match it; if the key is
            // missing, the channel's own model object is used even though it is not in Models.
            SelectedModel = Models.FirstOrDefault(x => string.Equals(x.ModelKey, channel.Model.ModelKey, StringComparison.OrdinalIgnoreCase))
                              ?? channel.Model;
        }

        // The options are copied after brand and model are set, so the channel's host, port,
        // timeouts and CPU type override anything ApplyModel wrote.
        Host = channel.Options.Host;
        Port = channel.Options.Port;
        ConnectTimeoutMs = channel.Options.ConnectTimeoutMs;
        ReceiveTimeoutMs = channel.Options.ReceiveTimeoutMs;
        Station = channel.Options.Station;
        Rack = channel.Options.Rack;
        Slot = channel.Options.Slot;
        CpuType = channel.Options.CpuType;
        // ShowCpuType depends on CpuType, but the generated CpuType property does not know that,
        // so it is raised here.
        OnPropertyChanged(nameof(ShowCpuType));
    }

    private void ApplyModel(PlcModelDef? model)
    {
        DataTypes.Clear();
        if (model == null)
        {
            OnPropertyChanged(nameof(RequiresStation));
            OnPropertyChanged(nameof(RequiresRackSlot));
            OnPropertyChanged(nameof(AddressHint));
            OnPropertyChanged(nameof(SupportsWrite));
            OnPropertyChanged(nameof(ShowCpuType));
            return;
        }

        // Model defaults for Port and CpuType apply only with no channel; a selected channel
        // supplies them through ApplyChannel instead.
        if (_selectedChannel == null)
        {
            Port = model.DefaultPort;
            CpuType = model.CpuType;
        }
        // Address is reset to the model default even when a channel is selected.
        Address = model.DefaultAddress;

        // The order of the list decides the default type: Bool first, then the six numeric types,
        // then String, then ByteArray.
        if (model.SupportsBool) DataTypes.Add(PlcDataType.Bool);
        if (model.SupportsNumeric)
        {
            DataTypes.Add(PlcDataType.Int16);
            DataTypes.Add(PlcDataType.UInt16);
            DataTypes.Add(PlcDataType.Int32);
            DataTypes.Add(PlcDataType.UInt32);
            DataTypes.Add(PlcDataType.Float);
            DataTypes.Add(PlcDataType.Double);
        }
        if (model.SupportsString) DataTypes.Add(PlcDataType.String);
        if (model.SupportsByteArray) DataTypes.Add(PlcDataType.ByteArray);

        // E.g. a model supporting only strings yields [String], so String becomes the selection. A
        // model with no supported type falls back to Int16 even though Int16 is then not in the
        // list.
        var target = DataTypes.Count > 0 ? DataTypes[0] : PlcDataType.Int16;
        // When the value is unchanged, the notification is raised by hand so bindings re-read the
        // selection after DataTypes was cleared and refilled.
        if (SelectedDataType != target)
            SelectedDataType = target;
        else
            OnPropertyChanged(nameof(SelectedDataType));

        OnPropertyChanged(nameof(RequiresStation));
        OnPropertyChanged(nameof(RequiresRackSlot));
        OnPropertyChanged(nameof(AddressHint));
        OnPropertyChanged(nameof(SupportsWrite));
        OnPropertyChanged(nameof(ShowCpuType));
    }

    /// <summary>
    /// Takes a snapshot of the fields when it is called; later edits do not reach an existing
    /// connection.
    /// </summary>
    private PlcConnectionOptions BuildOptions()
    {
        return new PlcConnectionOptions
        {
            DriverKey = _selectedModel?.DriverKey ?? string.Empty,
            Host = Host,
            Port = Port,
            ConnectTimeoutMs = ConnectTimeoutMs,
            ReceiveTimeoutMs = ReceiveTimeoutMs,
            Station = Station,
            Rack = Rack,
            Slot = Slot,
            CpuType = CpuType
        };
    }

    private OperateResult ConnectCore()
    {
        // A null client, or a null result from Connect, becomes a failed result carrying the
        // unsupported-driver message.
        var result = _client?.Connect();
        return result ?? new OperateResult
        {
            IsSuccess = false,
            Message = L("UnsupportedPlcDriverConnection", "当前 PLC 驱动不支持连接操作。")
        };
    }

    /// <summary>
    /// Runs on the thread pool and reads BatchMode, Address and SelectedDataType from there.
    /// </summary>
    private OperateResult<string> ReadCore()
    {
        if (!BatchMode)
            return ReadSingle(Address);

        // E.g. "D100, D101;D102" gives three addresses. If D101 fails, BatchResults holds a
        // success row for D100 and a failure row for D101, and D102 is never read.
        var addresses = SplitMultiValues(Address);
        if (addresses.Count == 0)
            return new OperateResult<string>(L("ReadAddressRequired", "读取地址不能为空。"));

        var results = new List<string>(addresses.Count);
        foreach (var address in addresses)
        {
            var item = ReadSingle(address);
            if (!item.IsSuccess)
            {
                AddBatchResult(L("Read", "读取"), address, string.Empty, LF("FailureFormat", "失败：{0}", item.Message));
                return new OperateResult<string>(LF("AddressReadFailedFormat", "地址 {0} 读取失败：{1}", address, item.Message));
            }

            // Joined by newlines into the content that ReadAsync splits again for logging.
            results.Add($"{address}={item.Content}");
            AddBatchResult(L("Read", "读取"), address, item.Content ?? string.Empty, L("Success", "成功"));
        }

        return OperateResult.CreateSuccessResult<string>(string.Join(Environment.NewLine, results));
    }

    private OperateResult WriteCore()
    {
        if (!BatchMode)
            return WriteSingle(Address, WriteValue);

        var addresses = SplitMultiValues(Address);
        var values = SplitMultiValues(WriteValue);
        if (addresses.Count == 0)
            return new OperateResult(L("WriteAddressRequired", "写入地址不能为空。"));
        // The counts are checked before any write, so a mismatch writes nothing to the PLC.
        if (addresses.Count != values.Count)
            return new OperateResult(L("BatchWriteCountMismatch", "批量写入时，地址和值数量必须一致。请使用逗号或换行分隔。"));

        // Stops at the first failed address; writes made before it have already reached the PLC.
        for (var i = 0; i < addresses.Count; i++)
        {
            var result = WriteSingle(addresses[i], values[i]);
            if (!result.IsSuccess)
            {
                AddBatchResult(L("Write", "写入"), addresses[i], values[i], LF("FailureFormat", "失败：{0}", result.Message));
                return new OperateResult(LF("AddressWriteFailedFormat", "地址 {0} 写入失败：{1}", addresses[i], result.Message));
            }

            AddBatchResult(L("Write", "写入"), addresses[i], values[i], L("Success", "成功"));
        }

        return OperateResult.CreateSuccessResult();
    }

    private OperateResult<string> ReadSingle(string address)
    {
        // Scalar results are turned into text by FormatReadResult, and byte arrays by
        // FormatBytesResult. String and ByteArray lengths use ReadLength, raised to 1 when it is
        // zero or negative.
        return SelectedDataType switch
        {
            PlcDataType.Bool => FormatReadResult(_client!.ReadBool(address)),
            PlcDataType.Int16 => FormatReadResult(_client!.ReadInt16(address)),
            PlcDataType.UInt16 => FormatReadResult(_client!.ReadUInt16(address)),
            PlcDataType.Int32 => FormatReadResult(_client!.ReadInt32(address)),
            PlcDataType.UInt32 => FormatReadResult(_client!.ReadUInt32(address)),
            PlcDataType.Float => FormatReadResult(_client!.ReadFloat(address)),
            PlcDataType.Double => FormatReadResult(_client!.ReadDouble(address)),
            PlcDataType.String => _client!.ReadString(address, (ushort)Math.Max(1, ReadLength)),
            PlcDataType.ByteArray => FormatBytesResult(_client!.Read(address, (ushort)Math.Max(1, ReadLength))),
            _ => new OperateResult<string>(L("UnsupportedDataType", "不支持的数据类型。"))
        };
    }

    private OperateResult WriteSingle(string address, string valueText)
    {
        // Each typed writer parses the text first and returns a failed result without contacting
        // the PLC when parsing fails; String text is written unparsed.
        return SelectedDataType switch
        {
            PlcDataType.Bool => WriteBool(address, valueText),
            PlcDataType.Int16 => WriteInt16(address, valueText),
            PlcDataType.UInt16 => WriteUInt16(address, valueText),
            PlcDataType.Int32 => WriteInt32(address, valueText),
            PlcDataType.UInt32 => WriteUInt32(address, valueText),
            PlcDataType.Float => WriteFloat(address, valueText),
            PlcDataType.Double => WriteDouble(address, valueText),
            PlcDataType.String => _client!.Write(address, valueText),
            PlcDataType.ByteArray => WriteBytes(address, valueText),
            _ => new OperateResult(L("UnsupportedDataType", "不支持的数据类型。"))
        };
    }

    private OperateResult WriteBool(string address, string valueText)
    {
        // Accepts the forms listed in TryParseBool; anything else is rejected before the driver is
        // called.
        if (!TryParseBool(valueText, out var value))
            return new OperateResult(L("InvalidBoolValue", "布尔值无效，请输入 0/1 或 true/false。"));
        return _client!.Write(address, value);
    }

    private OperateResult WriteInt16(string address, string valueText) =>
        short.TryParse(valueText, out var value) ? _client!.Write(address, value) : new OperateResult(LF("InvalidTypedValueFormat", "{0} 值无效。", nameof(PlcDataType.Int16)));

    private OperateResult WriteUInt16(string address, string valueText) =>
        ushort.TryParse(valueText, out var value) ? _client!.Write(address, value) : new OperateResult(LF("InvalidTypedValueFormat", "{0} 值无效。", nameof(PlcDataType.UInt16)));

    private OperateResult WriteInt32(string address, string valueText) =>
        int.TryParse(valueText, out var value) ? _client!.Write(address, value) : new OperateResult(LF("InvalidTypedValueFormat", "{0} 值无效。", nameof(PlcDataType.Int32)));

    private OperateResult WriteUInt32(string address, string valueText) =>
        uint.TryParse(valueText, out var value) ? _client!.Write(address, value) : new OperateResult(LF("InvalidTypedValueFormat", "{0} 值无效。", nameof(PlcDataType.UInt32)));

    private OperateResult WriteFloat(string address, string valueText) =>
        float.TryParse(valueText, out var value) ? _client!.Write(address, value) : new OperateResult(LF("InvalidTypedValueFormat", "{0} 值无效。", nameof(PlcDataType.Float)));

    private OperateResult WriteDouble(string address, string valueText) =>
        double.TryParse(valueText, out var value) ? _client!.Write(address, value) : new OperateResult(LF("InvalidTypedValueFormat", "{0} 值无效。", nameof(PlcDataType.Double)));

    private OperateResult WriteBytes(string address, string valueText)
    {
        // Accepts the same space-separated hex form that FormatBytesResult produces for reads.
        var bytes = ParseHexBytes(valueText);
        return bytes == null
            ? new OperateResult(L("InvalidHexBytesFormat", "Hex 字节格式无效，例如：01 02 0A FF"))
            : _client!.Write(address, bytes);
    }

    private async Task DisconnectCoreAsync()
    {
        // Disconnect and Dispose run on the thread pool; the field is cleared and IsConnected
        // reset only after both have returned, back on the awaiting context.
        await Task.Run(() =>
        {
            _client?.Disconnect();
            _client?.Dispose();
        });
        _client = null;
        IsConnected = false;
    }

    private static OperateResult<string> FormatBytesResult(OperateResult<byte[]> result)
    {
        if (!result.IsSuccess)
            return OperateResult.CreateFailedResult<string>(result);
        // E.g. bytes 01, 02, 0A become "01-02-0A" from BitConverter and then "01 02 0A".
        return OperateResult.CreateSuccessResult<string>(BitConverter.ToString(result.Content!).Replace('-', ' '));
    }

    private static OperateResult<string> FormatReadResult<T>(OperateResult<T> result)
    {
        // Keeps the failure's details while changing the result type to string.
        if (!result.IsSuccess)
            return OperateResult.CreateFailedResult<string>(result);

        // A null content gives an empty string rather than a failure.
        return OperateResult.CreateSuccessResult<string>(result.Content?.ToString() ?? string.Empty);
    }

    private void AddDebugEntry(string level, string message)
    {
        // Stamped with local time. It may be called from the thread-pool work in ReadCore and
        // WriteCore, hence the marshalling.
        RunOnUiThread(() => DebugEntries.Add(new CommDebugEntryViewModel
        {
            Timestamp = DateTime.Now,
            Level = level,
            Message = message
        }));
    }

    private void AddBatchResult(string operation, string address, string value, string status)
    {
        // The row and its summary notifications are made together on the UI thread, so the counts
        // always match the rows shown.
        RunOnUiThread(() =>
        {
            BatchResults.Add(new PlcBatchResultItem
            {
                Operation = operation,
                Address = address,
                Value = value,
                Status = status
            });
            OnPropertyChanged(nameof(BatchSuccessCount));
            OnPropertyChanged(nameof(BatchFailureCount));
            OnPropertyChanged(nameof(BatchResultSummary));
        });
    }

    private void ClearHistory()
    {
        DebugEntries.Clear();
        BatchResults.Clear();
        OnPropertyChanged(nameof(BatchSuccessCount));
        OnPropertyChanged(nameof(BatchFailureCount));
        OnPropertyChanged(nameof(BatchResultSummary));
        // Resets the status to the plain connected or disconnected text, dropping the last
        // operation's message.
        StatusText = IsConnected ? L("Connected", "已连接") : L("Disconnected", "未连接");
    }

    private void RaiseCommandStates()
    {
        ((RelayCommand)ConnectCommand).RaiseCanExecuteChanged();
        ((RelayCommand)DisconnectCommand).RaiseCanExecuteChanged();
        ((RelayCommand)ReadCommand).RaiseCanExecuteChanged();
        ((RelayCommand)WriteCommand).RaiseCanExecuteChanged();
    }

    private void RunOnUiThread(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Runs inline when there is no WPF application or when already on the UI thread.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        // Invoke is synchronous, so a background caller waits until the UI thread has applied the
        // change.
        dispatcher.Invoke(action);
    }

    /// <summary>
    /// Keys are prefixed with "Comm." and passed to Loc.T together with the fallback text.
    /// </summary>
    private static string L(string key, string fallback) => SDM.UI.Foundation.Localization.Loc.T("Comm." + key, fallback);
    /// <summary>
    /// Formats with CurrentUICulture, so numbers in messages follow the UI language.
    /// </summary>
    private static string LF(string key, string fallback, params object[] args) => string.Format(CultureInfo.CurrentUICulture, L(key, fallback), args);

    private static List<string> SplitMultiValues(string? text)
    {
        // E.g. "D100, D101\r\nD102;" splits on CR, LF, comma and semicolon into ["D100", "D101",
        // "D102"]. Blank pieces are dropped, and null gives an empty list.
        return (text ?? string.Empty)
            .Split(new[] { '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToList();
    }

    private static bool TryParseBool(string text, out bool value)
    {
        // Trimmed and lower-cased, so " ON " gives true; any other word such as "yes" returns
        // false with value false.
        switch (text.Trim().ToLowerInvariant())
        {
            case "1":
            case "true":
            case "on":
                value = true;
                return true;
            case "0":
            case "false":
            case "off":
                value = false;
                return true;
            default:
                value = false;
                return false;
        }
    }

    private static byte[]? ParseHexBytes(string text)
    {
        try
        {
            // E.g. "01 02-0A FF" becomes "01020AFF", which gives four bytes. Only spaces and
            // hyphens are removed, not other whitespace.
            var normalized = text.Replace(" ", string.Empty).Replace("-", string.Empty);
            // Empty text or an odd digit count has no whole byte pairs and returns null.
            if (normalized.Length == 0 || normalized.Length % 2 != 0)
                return null;

            var bytes = new byte[normalized.Length / 2];
            for (var i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(normalized.Substring(i * 2, 2), 16);
            }
            return bytes;
        }
        catch
        {
            return null;
        }
    }
}
