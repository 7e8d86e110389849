/*
 * Backs the editor for one communication channel: it supplies the form's option lists, keeps the
 * PLC brand, model, driver and address fields of the wrapped ChannelCfgItem consistent, and runs a
 * connection test. For PLC channels, OnChannelPropertyChanged sends each brand, model or protocol
 * change through a fixed sequence. First, helpers fill in missing keys. Then
 * SyncSelectedPlcChannelMetadata copies the model's defaults onto the channel. Finally,
 * RefreshPlcModels and SyncSelectedPlcModelSelection rebuild the model list and its selection.
 * Each step finds the current model through GetSelectedPlcModel.
 */
using Plugin.Platform.Communication.Models;
using Plugin.Platform.Communication.Services;
using SDM.Communication.Plc;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Windows.Input;

using Localization = SDM.UI.Foundation.Localization.Loc;

namespace Plugin.Platform.Communication.Wpf.ViewModels;

/// <summary>
/// 通道编辑 ViewModel。
/// 通道编辑界面的业务逻辑处理：字段变更通知、连接测试、以及协议特定配置。
/// XAML 绑定、DataTemplate 选择器、UI 布局均在 .xaml 中完成。
/// </summary>
public sealed class ChannelEditViewModel : ObservableObject
{
    private readonly PlcDriverRegistry _plcDriverRegistry;
    private readonly PlcChannelResolver _plcChannelResolver;
    private readonly SDM.Core.Abstractions.ICommService _commService;
    private readonly SDM.Core.Abstractions.ILogService _logger;
    /// <summary>
    /// Backs PlcModels. It is cleared and refilled in place, so the bound collection instance never
    /// changes. It holds only the models of the channel's current brand.
    /// </summary>
    private readonly ObservableCollection<PlcModelDef> _plcModels = new();
    /// <summary>
    /// Mirrors the model that matches Channel.ModelKey. SyncSelectedPlcModelSelection writes it
    /// directly, so refreshing it does not write ModelKey back.
    /// </summary>
    private PlcModelDef? _selectedPlcModel;
    private bool _useActualComPorts = true;
    private bool? _testResult;
    private string _testResultText = string.Empty;
    private bool _isTesting;

    // ── 静态选项列表 ──

    /// <summary>
    /// 获取或设置 ProtocolTypeNames。
    /// </summary>
    public string[] ProtocolTypeNames { get; } = ["PLC", "TCP", "COM", "Modbus TCP", "Modbus RTU"];
    /// <summary>
    /// 获取或设置 BaudRates。
    /// </summary>
    public int[] BaudRates { get; } = [4800, 9600, 19200, 38400, 57600, 115200];
    /// <summary>
    /// 获取或设置 DataBitsOptions。
    /// </summary>
    public int[] DataBitsOptions { get; } = [5, 6, 7, 8];
    /// <summary>
    /// 获取或设置 StopBitsOptions。
    /// </summary>
    public string[] StopBitsOptions { get; } = ["None", "One", "OnePointFive", "Two"];
    /// <summary>
    /// 获取或设置 ParityOptions。
    /// </summary>
    public string[] ParityOptions { get; } = ["None", "Odd", "Even", "Mark", "Space"];
    /// <summary>
    /// 获取或设置 HandshakeOptions。
    /// </summary>
    public string[] HandshakeOptions { get; } = ["None", "XOnXOff", "RtsCts", "RtsXOnXOff"];
    /// <summary>
    /// 获取或设置 ByteOrderOptions。
    /// </summary>
    public string[] ByteOrderOptions { get; } = ["BigEndian", "LittleEndian", "BigEndianByteSwap", "LittleEndianByteSwap"];

    /// <summary>
    /// 初始化ChannelEditViewModel实例。
    /// </summary>
    /// <param name="channel">通道。</param>
    public ChannelEditViewModel(ChannelCfgItem channel, PlcDriverRegistry plcDriverRegistry, PlcChannelResolver plcChannelResolver, SDM.Core.Abstractions.ICommService commService, SDM.Core.Abstractions.ILogService logger)
    {
        Channel = channel ?? throw new ArgumentNullException(nameof(channel));
        _plcDriverRegistry = plcDriverRegistry ?? throw new ArgumentNullException(nameof(plcDriverRegistry));
        _plcChannelResolver = plcChannelResolver ?? throw new ArgumentNullException(nameof(plcChannelResolver));
        _commService = commService;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        PlcModels = _plcModels;

        // The command is enabled only while no test is running. The awaited TestConnectionAsync
        // catches its own exceptions.
        TestConnectionCommand = new RelayCommand(async _ => await TestConnectionAsync(), _ => !_isTesting);

        // 转发内部属性变更通知
        Channel.PropertyChanged += OnChannelPropertyChanged;
        // Order matters here. Keys are defaulted first, because copying metadata needs a
        // resolvable model. The model list can only be built once the brand is known, and the
        // selection can only be found within that list.
        EnsureSelectedPlcChannelDefaults();
        SyncSelectedPlcChannelMetadata(updateCpuType: true);
        RefreshPlcModels();
        SyncSelectedPlcModelSelection();
    }

    /// <summary>
    /// 获取编辑中的通道对象。
    /// </summary>
    public ChannelCfgItem Channel { get; }
    /// <summary>
    /// 获取 PLC 品牌列表。
    /// </summary>
    public IReadOnlyList<PlcBrandDef> PlcBrands => _plcDriverRegistry.Brands;
    /// <summary>
    /// 获取 PLC 型号列表。
    /// </summary>
    public ObservableCollection<PlcModelDef> PlcModels { get; }

    /// <summary>
    /// A user selection writes its ModelKey to a PLC channel and copies the model's defaults.
    /// Nothing is written when SetProperty reports no change, when the value is null, or when the
    /// channel is not PLC.
    /// </summary>
    public PlcModelDef? SelectedPlcModel
    {
        get => _selectedPlcModel;
        set
        {
            if (SetProperty(ref _selectedPlcModel, value) && value != null && Channel.ProtocolType == ProtocolType.Plc)
            {
                Channel.ModelKey = value.ModelKey;
                SyncSelectedPlcChannelMetadata(updateCpuType: true);
                OnPropertyChanged(nameof(SelectedPlcModelRequiresStation));
                OnPropertyChanged(nameof(SelectedPlcModelRequiresRackSlot));
            }
        }
    }

    /// <summary>
    /// Both flags resolve the model from the channel keys rather than from SelectedPlcModel. They
    /// are false for non-PLC channels and for keys that match no registered model.
    /// </summary>
    public bool SelectedPlcModelRequiresStation => GetSelectedPlcModel()?.RequiresStation ?? false;

    public bool SelectedPlcModelRequiresRackSlot => GetSelectedPlcModel()?.RequiresRackSlot ?? false;

    /// <summary>
    /// 获取或设置是否使用实际的 COM 端口列表。
    /// </summary>
    public bool UseActualComPorts
    {
        get => _useActualComPorts;
        set { if (SetProperty(ref _useActualComPorts, value)) OnPropertyChanged(nameof(AvailablePorts)); }
    }

    /// <summary>
    /// 获取可用端口名称列表。
    /// </summary>
    public string[] AvailablePorts
    {
        get
        {
            string[] ports;
            if (UseActualComPorts)
            {
                try
                {
                    // Real port names are used only when at least one exists. An empty result or
                    // any exception falls back to COM1 through COM20.
                    var actual = System.IO.Ports.SerialPort.GetPortNames();
                    ports = actual.Length > 0 ? actual : BuildDefaultPorts();
                }
                catch
                {
                    ports = BuildDefaultPorts();
                }
            }
            else
            {
                ports = BuildDefaultPorts();
            }

            // Sorts by the number after a case-insensitive COM prefix; names without a parsable
            // number get int.MaxValue and sort last. Example: COM10, COM2, USB0 becomes COM2,
            // COM10, USB0. A bare COM also sorts last, because its suffix is empty.
            return ports.OrderBy(port =>
                port.StartsWith("COM", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(port[3..], out int portNumber) ? portNumber : int.MaxValue).ToArray();
        }
    }

    /// <summary>
    /// 获取测试结果（未测试时为 null）。
    /// </summary>
    public bool? TestResult
    {
        get => _testResult;
        private set => SetProperty(ref _testResult, value);
    }

    /// <summary>
    /// 获取或设置文本结果。
    /// </summary>
    public string TestResultText
    {
        get => _testResultText;
        private set => SetProperty(ref _testResultText, value);
    }

    /// <summary>
    /// 获取是否正在测试连接。
    /// </summary>
    public bool IsTesting
    {
        get => _isTesting;
        private set => SetProperty(ref _isTesting, value);
    }

    /// <summary>
    /// 获取或设置 TestConnectionCommand。
    /// </summary>
    public ICommand TestConnectionCommand { get; }

    private static string[] BuildDefaultPorts()
    {
        var result = new string[20];
        for (var i = 0; i < result.Length; i++)
            result[i] = $"COM{i + 1}";
        return result;
    }

    /// <summary>
    /// 异步实现“测试连接”逻辑。
    /// </summary>
    /// <returns>异步任务。</returns>
    private async Task TestConnectionAsync()
{
        IsTesting = true;
        TestResult = null;
        TestResultText = string.Empty;

        try
        {
            _logger.Info($"测试连接: {Channel.Name} ({Channel.ProtocolDisplayName})");
            var sw = Stopwatch.StartNew();

            // ── 通过共享通讯中心执行连接测试 ──
            if (_commService is null) throw new InvalidOperationException("通讯服务未启动，无法测试连接。");
            // Elapsed time covers only the connection test call, since the stopwatch stops right
            // after it. A PLC channel is not a CommService channel: it is tried through the PLC
            // client factory with the options the PLC channel resolver reads from the same fields.
            if (Channel.ProtocolType == ProtocolType.Plc)
            {
                // The using declaration disposes the PLC client when the block ends, whether or
                // not Connect succeeds.
                using var plc = new PlcClientFactory().CreateChannel(Channel.DriverKey, new PlcConnectionOptions { DriverKey = Channel.DriverKey, Host = Channel.Host, Port = Channel.Port, ConnectTimeoutMs = Channel.ConnectTimeoutMs, ReceiveTimeoutMs = Channel.ReceiveTimeoutMs, Station = Channel.Station, Rack = Channel.Rack, Slot = Channel.Slot, CpuType = Channel.CpuType });
                // Connect runs on a thread-pool thread so the blocking call does not hold the UI.
                // A failed result is rethrown as an exception so the catch block reports its
                // message.
                var connected = await Task.Run(plc.Connect);
                if (!connected.IsSuccess) throw new InvalidOperationException(connected.Message);
            }
            else
                await _commService.TestConnectionAsync(Channel.BuildConnectionString());
            sw.Stop();

            TestResult = true;
            TestResultText = LF("TestSucceededFormat", "连接成功 ({0}ms)", sw.ElapsedMilliseconds);
            _logger.Info($"连接测试通过: {Channel.Name} ({sw.ElapsedMilliseconds}ms)");
        }
        catch (Exception ex)
        {
            TestResult = false;
            TestResultText = LF("TestFailedFormat", "连接失败: {0}", ex.Message);
            _logger.Error($"连接测试失败: {Channel.Name}", ex);
        }
        finally
        {
            IsTesting = false;
        }
    }


    private void OnChannelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // All handling, including re-raising the two requirement flags, is skipped for non-PLC
        // channels.
        if (Channel.ProtocolType != ProtocolType.Plc)
            return;

        switch (e.PropertyName)
        {
            // A model key that does not belong to the new brand is reset to that brand's first
            // model. The list is then rebuilt for the brand, and driver, port and CPU type follow
            // the chosen model.
            case nameof(ChannelCfgItem.BrandKey):
                ApplyPlcBrandSelection();
                RefreshPlcModels();
                SyncSelectedPlcModelSelection();
                SyncSelectedPlcChannelMetadata(updateCpuType: true);
                break;
            // A key that matches no model of the brand is replaced, either by the driver-key match
            // or by the brand's first model. Selection and metadata then follow the key.
            case nameof(ChannelCfgItem.ModelKey):
                EnsureSelectedPlcModelSelection();
                SyncSelectedPlcModelSelection();
                SyncSelectedPlcChannelMetadata(updateCpuType: true);
                break;
            case nameof(ChannelCfgItem.ProtocolType):
                // Switching to PLC fills brand and model defaults, since the channel may have none
                // yet, and rebuilds the model list and selection, which a non-PLC channel left empty.
                EnsureSelectedPlcChannelDefaults();
                SyncSelectedPlcChannelMetadata(updateCpuType: true);
                RefreshPlcModels();
                SyncSelectedPlcModelSelection();
                break;
        }

        // Station and rack/slot requirements depend on both keys, so these flags are re-raised
        // after every PLC field change.
        OnPropertyChanged(nameof(SelectedPlcModelRequiresStation));
        OnPropertyChanged(nameof(SelectedPlcModelRequiresRackSlot));
    }

    private void RefreshPlcModels()
    {
        _plcModels.Clear();
        if (Channel.ProtocolType != ProtocolType.Plc)
            return;

        foreach (var model in _plcDriverRegistry.GetModels(Channel.BrandKey))
        {
            _plcModels.Add(model);
        }
    }

    private void SyncSelectedPlcModelSelection()
    {
        PlcModelDef? selectedModel = null;
        if (Channel.ProtocolType == ProtocolType.Plc)
        {
            // Matches only within the listed models of the brand, ignoring case. No match leaves
            // the selection null.
            selectedModel = _plcModels.FirstOrDefault(x => string.Equals(x.ModelKey, Channel.ModelKey, StringComparison.OrdinalIgnoreCase));
        }

        // Assigning the field bypasses the SelectedPlcModel setter, so ModelKey and metadata are
        // not rewritten. The explicit notification refreshes bindings even when SetProperty saw no
        // change.
        SetProperty(ref _selectedPlcModel, selectedModel);
        OnPropertyChanged(nameof(SelectedPlcModel));
    }

    private void EnsureSelectedPlcChannelDefaults()
    {
        if (Channel.ProtocolType != ProtocolType.Plc)
            return;

        if (string.IsNullOrWhiteSpace(Channel.BrandKey))
            Channel.BrandKey = PlcBrands.FirstOrDefault()?.BrandKey ?? string.Empty;

        EnsureSelectedPlcModelSelection();
    }

    private void ApplyPlcBrandSelection()
    {
        if (Channel.ProtocolType != ProtocolType.Plc)
            return;

        if (string.IsNullOrWhiteSpace(Channel.BrandKey))
            Channel.BrandKey = PlcBrands.FirstOrDefault()?.BrandKey ?? string.Empty;

        // A model key that still belongs to the brand is kept. Otherwise the brand's first model
        // is chosen, or an empty key if the brand has none. The stored driver key is not consulted
        // here.
        if (GetSelectedPlcModel() != null)
            return;

        var defaultModel = _plcDriverRegistry.GetModels(Channel.BrandKey).FirstOrDefault();
        Channel.ModelKey = defaultModel?.ModelKey ?? string.Empty;
    }

    private void EnsureSelectedPlcModelSelection()
    {
        if (Channel.ProtocolType != ProtocolType.Plc)
            return;

        if (GetSelectedPlcModel() != null)
            return;

        // The channel's driver key is tried first, and its model is accepted only if it has the
        // same brand. Example: an empty model key with a same-brand driver key gets that driver's
        // model. A driver key from another brand falls through to the brand's first model.
        if (!string.IsNullOrWhiteSpace(Channel.DriverKey))
        {
            var matchedModel = _plcDriverRegistry.GetModel(Channel.DriverKey);
            if (matchedModel != null && string.Equals(matchedModel.BrandKey, Channel.BrandKey, StringComparison.OrdinalIgnoreCase))
            {
                Channel.ModelKey = matchedModel.ModelKey;
                return;
            }
        }

        var defaultModel = _plcDriverRegistry.GetModels(Channel.BrandKey).FirstOrDefault();
        Channel.ModelKey = defaultModel?.ModelKey ?? string.Empty;
    }

    private void SyncSelectedPlcChannelMetadata(bool updateCpuType, bool forcePort = false)
    {
        var selectedModel = GetSelectedPlcModel();
        if (Channel.ProtocolType != ProtocolType.Plc || selectedModel == null)
            return;

        // The driver key always follows the model. The port is overwritten only when forcePort is
        // set or the port is zero or negative, so a port the user entered survives a model change.
        Channel.DriverKey = selectedModel.DriverKey;
        if (forcePort || Channel.Port <= 0)
            Channel.Port = selectedModel.DefaultPort;

        if (updateCpuType)
            Channel.CpuType = selectedModel.CpuType;

        // Unused fields are pinned: station becomes 1, and rack and slot become 0. When rack/slot
        // is required, a slot of zero or less becomes 1 and the rack is left as entered.
        if (!selectedModel.RequiresStation)
            Channel.Station = 1;

        if (!selectedModel.RequiresRackSlot)
        {
            Channel.Rack = 0;
            Channel.Slot = 0;
        }
        else if (Channel.Slot <= 0)
        {
            Channel.Slot = 1;
        }
    }

    private PlcModelDef? GetSelectedPlcModel()
    {
        if (Channel.ProtocolType != ProtocolType.Plc)
            return null;

        // Searches all registered models, not the brand-filtered list, and compares keys without
        // regard to case. Returns null for non-PLC channels or when the keys match nothing.
        return _plcDriverRegistry.Models.FirstOrDefault(x =>
            string.Equals(x.BrandKey, Channel.BrandKey, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(x.ModelKey, Channel.ModelKey, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Looks up Comm.&lt;key&gt;, falling back to the given text. A template with more placeholders
    /// than args makes string.Format throw.
    /// </summary>
    private static string LF(string key, string fallback, params object?[] args)
        => string.Format(Localization.T($"Comm.{key}", fallback), args);
}
