/*
 * Drives the channel list page. CommChannelCatalog, built from the machine document, supplies the
 * items the base resource manager shows and is written back on save. Selecting a channel lazily
 * creates one debug view model per protocol and copies that channel's address settings into it.
 * Each channel's IsConnected is fed by the shared comm service's state events and by the debug
 * view models' IsConnected changes. Those handlers update the list and recount the summary on the
 * UI thread. Dispose detaches the comm service handler that the constructor attached.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Plugin.Platform.Communication.Models;
using Plugin.Platform.Communication.Services;
using SDM.UI.Foundation.Localization;
using SDM.Machine.Configuration;
using SDM.Plugin.SDK.Registration;
using SDM.UI.Foundation.Mvvm;
using SDM.UI.Controls.ResourceEditing;
using Prism.Events;

using SDM.Core.Abstractions;
using SDM.Core.Events;

using Localization = SDM.UI.Foundation.Localization.Loc;

namespace Plugin.Platform.Communication.Wpf.ViewModels;

/// <summary>
/// 通讯配置编辑器 ViewModel。
/// 通道列表业务逻辑：增删改查通道、保存配置、协议切换。
/// 集成 SDM.Communication.CommService 共享单例，确保调试面板与回路页面使用同一通信实例。
/// </summary>
[Singleton]
public sealed class CommCfgEditorViewModel : ResourceManagerViewModel<ChannelCfgItem>, IDisposable
{
    #region Fields

    private readonly ILogService? _logger;
    private readonly ICommService? _commService;
    private readonly PlcDriverRegistry _plcDriverRegistry;
    private readonly PlcClientFactory _plcClientFactory;
    private readonly PlcChannelResolver _plcChannelResolver;
    private readonly IEventAggregator? _toast;
    /// <summary>
    /// The same catalog the base class lists its items from; it is kept so SaveConfig can write it.
    /// </summary>
    private readonly CommChannelCatalog _catalog;

    #endregion

    #region Constructor

    /// <summary>
    /// 从项目配置加载通讯通道列表。
    /// </summary>
    public CommCfgEditorViewModel(IMachineDocument config, ILogService logger, ICommService? commService = null, PlcDriverRegistry? plcDriverRegistry = null, PlcClientFactory? plcClientFactory = null, PlcChannelResolver? plcChannelResolver = null, IEventAggregator? toastService = null)
        : this(CreateCatalog(config, commService, plcDriverRegistry, plcChannelResolver, logger), logger, commService, plcDriverRegistry, plcClientFactory, plcChannelResolver, toastService)
    {
    }

    /// <summary>
    /// Shown only while no channel is selected, because StatusText otherwise formats the selected
    /// channel.
    /// </summary>
    private string _statusText = L("Ready", "就绪");

    private CommCfgEditorViewModel(CommChannelCatalog catalog, ILogService? logger, ICommService? commService, PlcDriverRegistry? plcDriverRegistry, PlcClientFactory? plcClientFactory, PlcChannelResolver? plcChannelResolver, IEventAggregator? toastService)
        : base(catalog)
    {
        _catalog = catalog;
        _logger = logger;
        _commService = commService;
        _toast = toastService;
        // When no registry is passed, this instance is separate from the one CreateCatalog created
        // for the catalog.
        _plcDriverRegistry = plcDriverRegistry ?? new PlcDriverRegistry();
        _plcClientFactory = plcClientFactory ?? new PlcClientFactory();
        _plcChannelResolver = plcChannelResolver ?? throw new InvalidOperationException("缺少 PLC 通道解析器。");

        SaveConfigCommand = new RelayCommand(_ => SaveConfig());

        if (_commService is not null)
        {
            // The handler marshals to the UI thread before touching items, and Dispose removes it.
            _commService.ConnectionStateChanged += OnCommServiceConnectionStateChanged;
        }

        // Connection flags and counts are set before the first selection. Selected stays null when
        // the catalog has no items.
        RefreshConnectionStates();
        Selected = Items.FirstOrDefault();
    }

    #endregion

    #region Bindable Properties

    /// <summary>保存配置命令（重启生效）。</summary>
    public ICommand SaveConfigCommand { get; }

    private void SaveConfig()
    {
        // 保存通道配置，然后提示重启生效
        _catalog.Save();
        // No toast is published when no event aggregator was supplied. The count is the number of
        // listed channels.
        if (_toast is not null)
            ToastNotificationPublisher.PublishToast(_toast,
                LF("SavedPendingActivation", "通讯配置已保存：{0} 个通道，重启整机后生效。", Items.Count), ToastLevel.Success, 3000);
    }

    /// <summary>TCP/COM 调试面板 ViewModel。</summary>
    private TcpDebugViewModel? _tcpDebugViewModel;
    public TcpDebugViewModel? TcpDebugViewModel
    {
        get => _tcpDebugViewModel;
        private set => SetProperty(ref _tcpDebugViewModel, value);
    }

    /// <summary>Modbus TCP 调试面板 ViewModel。</summary>
    private ModbusTcpDebugViewModel? _modbusTcpDebugViewModel;
    public ModbusTcpDebugViewModel? ModbusTcpDebugViewModel
    {
        get => _modbusTcpDebugViewModel;
        private set => SetProperty(ref _modbusTcpDebugViewModel, value);
    }

    /// <summary>Serial (COM) 调试面板 ViewModel。</summary>
    private TcpDebugViewModel? _serialDebugViewModel;
    /// <summary>
    /// COM channels get their own TcpDebugViewModel instance, separate from the TCP one, so each
    /// keeps its own ChannelKey.
    /// </summary>
    public TcpDebugViewModel? SerialDebugViewModel
    {
        get => _serialDebugViewModel;
        private set => SetProperty(ref _serialDebugViewModel, value);
    }

    /// <summary>Modbus RTU 调试面板 ViewModel。</summary>
    private ModbusRtuDebugViewModel? _modbusRtuDebugViewModel;
    public ModbusRtuDebugViewModel? ModbusRtuDebugViewModel
    {
        get => _modbusRtuDebugViewModel;
        private set => SetProperty(ref _modbusRtuDebugViewModel, value);
    }

    /// <summary>PLC 调试 ViewModel</summary>
    private PlcDebugViewModel? _plcDebugViewModel;
    public PlcDebugViewModel? PlcDebugViewModel
    {
        get => _plcDebugViewModel;
        private set => SetProperty(ref _plcDebugViewModel, value);
    }

    /// <summary>
    /// 获取或设置 StatusText。
    /// </summary>
    public string StatusText
    {
        // While a channel is selected, the stored text is ignored and the channel's name and
        // protocol are shown instead.
        get => Selected != null ? LF("CurrentChannelFormat", "当前通道：{0}（{1}）", Selected.Name, Selected.ProtocolDisplayName) : _statusText;
        set => SetProperty(ref _statusText, value);
    }

    private int _totalChannelCount;
    private int _onlineCount;

    /// <summary>
    /// Both count setters re-raise this derived text. Example: 5 channels with 2 connected give 共 5
    /// 个通道 · 2 在线 from the fallback.
    /// </summary>
    public string ChannelSummary => LF("ChannelSummaryFormat", "共 {0} 个通道 · {1} 在线", TotalChannelCount, OnlineCount);

    public int TotalChannelCount
    {
        get => _totalChannelCount;
        private set { if (SetProperty(ref _totalChannelCount, value)) OnPropertyChanged(nameof(ChannelSummary)); }
    }

    public int OnlineCount
    {
        get => _onlineCount;
        private set { if (SetProperty(ref _onlineCount, value)) OnPropertyChanged(nameof(ChannelSummary)); }
    }

    /// <summary>选中通道变更时的回调（被 base.Selected的 setter 触发）。</summary>
    protected override void OnSelectedChanged()
    {
        // StatusText depends on Selected, so it is re-raised before the debug panel is synced.
        OnPropertyChanged(nameof(StatusText));
        UpdateDebugChannel();
    }

    #endregion

    #region Private Request Helper Methods

    /// <summary>
    /// Runs before the base constructor, so a missing channel resolver throws
    /// InvalidOperationException before anything is built. A missing driver registry is replaced
    /// with a new one for the catalog.
    /// </summary>
    private static CommChannelCatalog CreateCatalog(IMachineDocument config, ICommService? commService, PlcDriverRegistry? plcDriverRegistry, PlcChannelResolver? plcChannelResolver, ILogService? logger)
    {
        var driverRegistry = plcDriverRegistry ?? new PlcDriverRegistry();
        var channelResolver = plcChannelResolver ?? throw new InvalidOperationException("缺少 PLC 通道解析器。");

        return new CommChannelCatalog(config, commService, driverRegistry, channelResolver, logger);
    }

    /// <summary>
    /// 根据当前选中通道的协议类型，同步调试 ViewModel 的连接参数。
    /// </summary>
    private void UpdateDebugChannel()
    {
        var channel = Selected;
        // With nothing selected, the existing debug panels keep their previous settings.
        if (channel is null) return;

        switch (channel.ProtocolType)
        {
            case ProtocolType.Tcp:
                // Each panel is created once on first need and subscribed for IsConnected changes.
                // After that it is reused, and later selections only overwrite its parameters.
                if (_tcpDebugViewModel == null)
                {
                    var vm = new TcpDebugViewModel(_logger!, _commService);
                    vm.PropertyChanged += OnDebugViewModelPropertyChanged;
                    TcpDebugViewModel = vm;
                }
                // TCP and COM panels are addressed by channel key. The Modbus and PLC panels
                // instead receive host, port, serial, unit or station values copied from the
                // channel.
                _tcpDebugViewModel!.ChannelKey = channel.Key;
                break;

            case ProtocolType.Com:
                if (_serialDebugViewModel == null)
                {
                    var vm = new TcpDebugViewModel(_logger!, _commService);
                    vm.PropertyChanged += OnDebugViewModelPropertyChanged;
                    SerialDebugViewModel = vm;
                }
                _serialDebugViewModel!.ChannelKey = channel.Key;
                break;

            case ProtocolType.ModbusTcp:
                if (_modbusTcpDebugViewModel == null)
                {
                    var vm = new ModbusTcpDebugViewModel(_logger!);
                    vm.PropertyChanged += OnDebugViewModelPropertyChanged;
                    ModbusTcpDebugViewModel = vm;
                }
                _modbusTcpDebugViewModel!.IpAddress = channel.Host;
                _modbusTcpDebugViewModel.Port = channel.Port;
                _modbusTcpDebugViewModel.SlaveId = channel.UnitId;
                break;

            case ProtocolType.ModbusRtu:
                if (_modbusRtuDebugViewModel == null)
                {
                    var vm = new ModbusRtuDebugViewModel(_logger!);
                    vm.PropertyChanged += OnDebugViewModelPropertyChanged;
                    ModbusRtuDebugViewModel = vm;
                }
                _modbusRtuDebugViewModel!.PortName = channel.PortName;
                _modbusRtuDebugViewModel.BaudRate = channel.BaudRate;
                _modbusRtuDebugViewModel.SlaveId = channel.UnitId;
                break;

            case ProtocolType.Plc:
                if (_plcDebugViewModel == null)
                {
                    // The PLC panel has its own handler and receives only host, port and station.
                    var vm = new PlcDebugViewModel(_logger!, _plcDriverRegistry, _plcClientFactory, _plcChannelResolver);
                    vm.PropertyChanged += OnPlcDebugViewModelPropertyChanged;
                    PlcDebugViewModel = vm;
                }
                _plcDebugViewModel!.Host = channel.Host;
                _plcDebugViewModel.Port = channel.Port;
                _plcDebugViewModel.Station = channel.Station;
                break;
        }
    }

    /// <summary>
    /// 初始化所有通道的连接状态。
    /// 通过 CommService 查询共享通信实例中的实际连接状态。
    /// </summary>
    private void RefreshConnectionStates()
    {
        // 从 CommService 查询所有支持协议的连接状态
        if (_commService is not null)
        {
            // Only TCP, COM and Modbus channels are queried, so PLC channels keep their current
            // IsConnected. The summary is recounted even without a comm service.
            foreach (var item in Items)
            {
                if (SupportsCommServiceProtocol(item))
                {
                    item.IsConnected = _commService.IsChannelConnected(item.Key);
                }
            }
        }

        UpdateSummary();
    }

    private void OnCommServiceConnectionStateChanged(CommChnChangedEventArgs args)
    {
        // Blank keys and keys starting with __test__ are dropped before any dispatch.
        if (string.IsNullOrWhiteSpace(args.ChannelKey) ||
            args.ChannelKey.StartsWith("__test__", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        RunOnUiThread(() =>
        {
            // The key match ignores case. Channels of protocols the comm service does not cover,
            // such as PLC, are left unchanged.
            var channel = Items.FirstOrDefault(ch => string.Equals(ch.Key, args.ChannelKey, StringComparison.OrdinalIgnoreCase));
            if (channel is not null && SupportsCommServiceProtocol(channel))
            {
                channel.IsConnected = args.IsConnected;
                UpdateSummary();
            }
        });
    }

    private void UpdateSummary()
    {
        TotalChannelCount = Items.Count;
        // Counts every listed channel, PLC included, whichever source set its flag.
        OnlineCount = Items.Count(ch => ch.IsConnected);
        OnPropertyChanged(nameof(StatusText));
    }

    private void OnDebugViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // All three nameof expressions yield IsConnected, so only that property passes.
        if (e.PropertyName != nameof(TcpDebugViewModel.IsConnected) &&
            e.PropertyName != nameof(ModbusTcpDebugViewModel.IsConnected) &&
            e.PropertyName != nameof(ModbusRtuDebugViewModel.IsConnected))
        {
            return;
        }

        RunOnUiThread(() =>
        {
            if (Selected == null) return;
            // The state goes to the selected channel, and the panel is picked by that channel's
            // protocol rather than by the sender. Any protocol without an arm gets false.
            Selected.IsConnected = Selected.ProtocolType switch
            {
                ProtocolType.Tcp => _tcpDebugViewModel?.IsConnected ?? false,
                ProtocolType.Com => _serialDebugViewModel?.IsConnected ?? false,
                ProtocolType.ModbusTcp => _modbusTcpDebugViewModel?.IsConnected ?? false,
                ProtocolType.ModbusRtu => _modbusRtuDebugViewModel?.IsConnected ?? false,
                _ => false
            };
            UpdateSummary();
        });
    }

    private void OnPlcDebugViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is PlcDebugViewModel plcDebugVm && e.PropertyName == nameof(PlcDebugViewModel.IsConnected))
        {
            RunOnUiThread(() =>
            {
                // Applied only while a PLC channel is selected, copying the sender's IsConnected.
                if (Selected?.ProtocolType == ProtocolType.Plc)
                {
                    Selected.IsConnected = plcDebugVm.IsConnected;
                    UpdateSummary();
                }
            });
        }
    }

    private static bool SupportsCommServiceProtocol(ChannelCfgItem channel)
    {
        return channel.ProtocolType is ProtocolType.Tcp or ProtocolType.Com or
            ProtocolType.ModbusTcp or ProtocolType.ModbusRtu;
    }

    private static void RunOnUiThread(Action action)
    {
        // Without a WPF application, or when already on the dispatcher thread, the action runs
        // inline. Otherwise Invoke blocks the caller until the UI thread has run it.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        dispatcher.Invoke(action);
    }

    #endregion

    #region DI

    /// <summary>
    /// 实现Dispose以释放资源。
    /// </summary>
    public void Dispose()
    {
        if (_commService is not null)
        {
            // Detaches the constructor's handler so the shared comm service stops calling into
            // this view model.
            _commService.ConnectionStateChanged -= OnCommServiceConnectionStateChanged;
        }

    }

    /// <summary>
    /// Both helpers look up keys under the Comm. prefix and fall back to the given text. LF formats
    /// the result, so a template with more placeholders than args throws.
    /// </summary>
    private static string L(string key, string fallback) => Localization.T($"Comm.{key}", fallback);
    private static string LF(string key, string fallback, params object?[] args) => string.Format(Localization.T($"Comm.{key}", fallback), args);

    #endregion
}
