/*
 * Runs a TCP debug console over a communication service that is keyed by channel name. Commands
 * connect, disconnect, send and clear, while a background loop listens on the current channel and
 * posts received bytes through the UI dispatcher as entries. The channel key, the connection
 * flags, the byte counters and the receive loop's token source and task are shared between these
 * paths. A connect starts the loop once the service reports the channel as up, and a disconnect
 * stops the loop before closing the channel. The service's state event and ChannelKey changes also
 * restart or stop the loop, and Dispose detaches the event and cancels the loop.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using SDM.Core.Abstractions;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Platform.Communication.Wpf.ViewModels;

/// <summary>
/// TCP 通信调试 ViewModel
/// </summary>
public sealed partial class TcpDebugViewModel : DebugConsoleViewModelBase<CommDebugEntryViewModel>, IDisposable
{
    private readonly ICommService _commService;
    private readonly ILogService _logger;

    #region 可观察属性

    [ObservableProperty]
    private string _sendText = string.Empty;

    [ObservableProperty]
    private bool _isHexSend;

    [ObservableProperty]
    private bool _isHexDisplay;

    [ObservableProperty]
    private bool _autoReceive = true;

    private string _channelKey = string.Empty;
    /// <summary>
    /// These are byte totals, not message counts, and only ClearHistory resets them.
    /// </summary>
    private int _sendCount;
    private int _receiveCount;
    /// <summary>
    /// Set as a pair whenever a loop starts; IsReceiveLoopRunning reads the task to tell whether
    /// that loop is still alive.
    /// </summary>
    private CancellationTokenSource? _receiveCts;
    private Task? _receiveLoopTask;

    #endregion

    #region 构造函数

    public TcpDebugViewModel(ILogService logger, ICommService? commService = null)
    {
        _logger = logger;
        // Null is allowed here: connect, disconnect, send and the state refresh return early or
        // report disconnected without a service, and the event subscription below is skipped.
        _commService = commService!;

        // Enabled only while connected with non-blank text; SendAsync repeats its own checks,
        // because the command can run after the state has changed.
        SendCommand = new RelayCommand(
            async () => await SendAsync(),
            () => IsConnected && !string.IsNullOrWhiteSpace(SendText));

        ClearCommand = new RelayCommand(() => ClearHistory());

        // Connect and disconnect exclude each other through IsConnected, and both stay disabled
        // while IsConnecting is set, which each handler holds for its whole run.
        ConnectCommand = new RelayCommand(
            async () => await ConnectAsync(),
            () => !IsConnected && !IsConnecting && _commService is not null && !string.IsNullOrWhiteSpace(_channelKey));

        DisconnectCommand = new RelayCommand(
            async () => await DisconnectAsync(),
            () => IsConnected && !IsConnecting && _commService is not null && !string.IsNullOrWhiteSpace(_channelKey));

        if (_commService is not null)
        {
            _commService.ConnectionStateChanged += OnCommConnectionStateChanged;
        }
    }

    #endregion

    #region 公开属性

    /// <summary>
    /// Hides the base member only to expose the concrete collection type; it returns the same
    /// instance as the base property.
    /// </summary>
    public new ObservableCollection<CommDebugEntryViewModel> DebugEntries => base.DebugEntries;

    /// <summary>
    /// 上下文注入的通道标识
    /// </summary>
    public string ChannelKey
    {
        get => _channelKey;
        set
        {
            // Only a real change acts. The loop is restarted on the new key if that channel is
            // connected and stopped otherwise, so no loop keeps listening on the old key.
            if (SetProperty(ref _channelKey, value))
            {
                RefreshConnectionState();
                if (IsConnected)
                {
                    AsyncUi.FireAndForget(StartReceiveLoopAsync, "TcpDebug.SwitchChannelStart");
                }
                else
                {
                    AsyncUi.FireAndForget(StopReceiveLoopAsync, "TcpDebug.SwitchChannelStop");
                }
                OnPropertyChanged(nameof(ChannelDisplayName));
                OnPropertyChanged(nameof(StatusText));
            }
        }
    }

    public override int MaxEntries => 500;

    /// <summary>
    /// 通道显示名（获取 ChannelKey）
    /// </summary>
    public string ChannelDisplayName => string.IsNullOrEmpty(_channelKey) ? "—" : _channelKey;

    public override string StatusText
    {
        get
        {
            // IsConnecting covers both directions, and IsConnected tells them apart: it is still
            // true while disconnecting and still false while connecting.
            if (IsConnecting)
            {
                return IsConnected ? L("Disconnecting", "断开中...") : L("Connecting", "连接中...");
            }

            if (string.IsNullOrWhiteSpace(_channelKey))
            {
                return L("NoChannelSelected", "未选择通道");
            }

            return IsConnected ? LF("ConnectedToChannelFormat", "已连接 {0}", _channelKey) : LF("DisconnectedFromChannelFormat", "未连接 {0}", _channelKey);
        }
    }

    /// <summary>
    /// 发送字节数
    /// </summary>
    public int SendCount
    {
        get => _sendCount;
        private set => SetProperty(ref _sendCount, value);
    }

    /// <summary>
    /// 接收字节数
    /// </summary>
    public int ReceiveCount
    {
        get => _receiveCount;
        private set => SetProperty(ref _receiveCount, value);
    }

    public ICommand SendCommand { get; }
    public ICommand ClearCommand { get; }
    public ICommand ConnectCommand { get; }
    public ICommand DisconnectCommand { get; }

    /// <summary>
    /// A completed or faulted loop counts as not running, so a later connected event can start a
    /// fresh loop after a receive error.
    /// </summary>
    private bool IsReceiveLoopRunning => _receiveLoopTask is { IsCompleted: false };

    #endregion

    #region 连接

    /// <summary>
    /// 主动连接通道
    /// </summary>
    private async Task ConnectAsync()
    {
        if (_commService is null || string.IsNullOrWhiteSpace(_channelKey))
            return;

        // Disables both connection commands until the finally block clears the flag, which also
        // happens on failure.
        IsConnecting = true;
        try
        {
            AddEntry(CommDebugDirection.System, [], LF("ConnectingToFormat", "正在连接 {0}...", _channelKey));
            await _commService.ConnectAsync(_channelKey);
            // The state is read back from the service rather than assumed from the call returning,
            // and the loop starts only if the channel reports as up.
            RefreshConnectionState();

            // 连接成功后自动启动接收
            if (IsConnected)
            {
                AddEntry(CommDebugDirection.System, [], LF("ChannelConnectedFormat", "通道 {0} 已连接", _channelKey));
                // Awaiting here keeps IsConnecting set until any previous loop has stopped and the
                // new loop is scheduled.
                await StartReceiveLoopAsync();
            }
            _logger.Info($"TCP调试连接 [{_channelKey}]");
        }
        catch (Exception ex)
        {
            AddEntry(CommDebugDirection.System, [], LF("TestFailedFormat", "连接失败: {0}", ex.Message), "Error");
            _logger.Error($"TCP调试连接失败 [{_channelKey}]", ex);
        }
        finally
        {
            IsConnecting = false;
        }
    }

    /// <summary>
    /// 主动断开通道
    /// </summary>
    private async Task DisconnectAsync()
    {
        if (_commService is null || string.IsNullOrWhiteSpace(_channelKey))
            return;

        IsConnecting = true;
        try
        {
            // 先停接收
            await StopReceiveLoopAsync();

            AddEntry(CommDebugDirection.System, [], LF("DisconnectingFromFormat", "正在断开 {0}...", _channelKey));
            // The loop is already cancelled on its own token at this point, so no listen call is
            // left pending on the channel being closed.
            await _commService.DisconnectAsync(_channelKey);
            RefreshConnectionState();
            AddEntry(CommDebugDirection.System, [], LF("ChannelDisconnectedFormat", "通道 {0} 已断开", _channelKey));
            _logger.Info($"TCP调试断开 [{_channelKey}]");
        }
        catch (Exception ex)
        {
            AddEntry(CommDebugDirection.System, [], LF("DisconnectExceptionFormat", "断开异常: {0}", ex.Message), "Error");
            _logger.Error($"TCP调试断开失败 [{_channelKey}]", ex);
        }
        finally
        {
            IsConnecting = false;
        }
    }

    #endregion

    #region 接收

    private async Task StartReceiveLoopAsync()
    {
        // Stopping first keeps at most one loop per view model. The key is copied so that a later
        // ChannelKey change cannot redirect this loop.
        await StopReceiveLoopAsync();
        _receiveCts = new CancellationTokenSource();
        var ct = _receiveCts.Token;
        var channelKey = _channelKey;

        // Because ct is passed to Task.Run, a cancel before the task starts leaves it cancelled
        // without running. StopReceiveLoopAsync absorbs that outcome.
        _receiveLoopTask = Task.Run(async () =>
        {
            _logger.Debug($"TCP调试接收循环启动 [{channelKey}]");
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var data = await _commService.ListenAsync(channelKey, ct).ConfigureAwait(false);
                    // Null or empty reads change no counter, and the loop simply listens again.
                    if (data is null || data.Length == 0) continue;

                    // 非自动接收：静默丢弃数据
                    if (!AutoReceive) continue;

                    // The text is built on the pool thread from the flag's value at read time, and
                    // the entry's Format uses that same value, so a toggle in between cannot
                    // mismatch them.
                    var isHexDisplay = IsHexDisplay;
                    var displayText = isHexDisplay ? FormatHex(data) : Encoding.UTF8.GetString(data);
                    // Invoke blocks this pool thread until the UI update is done, so the loop
                    // reads no further data until the entry has been added.
                    RunOnUiThread(() =>
                    {
                        ReceiveCount += data.Length;
                        AddEntry(CommDebugDirection.Receive, data, displayText, isHexDisplay ? CommDebugFormat.Hex : CommDebugFormat.Text);
                    });
                }
                catch (OperationCanceledException)
                {
                    // Cancellation from StopReceiveLoopAsync ends the loop quietly without adding
                    // an entry.
                    break;
                }
                catch (Exception ex)
                {
                    // Any other error ends the loop and marks the view as disconnected. Nothing
                    // restarts the loop here; only a connect, a channel change or a connected
                    // event can.
                    RunOnUiThread(() =>
                    {
                        AddEntry(CommDebugDirection.System, [], LF("ReceiveErrorFormat", "接收错误: {0}", ex.Message), "Error");
                        IsConnected = false;
                    });
                    _logger.Warn($"TCP调试接收异常 [{channelKey}]: {ex.Message}");
                    break;
                }
            }
            _logger.Debug($"TCP调试接收循环结束 [{channelKey}]");
        }, ct);
    }

    private async Task StopReceiveLoopAsync()
    {
        // A null token source means no loop was started or it was already stopped, so repeated
        // calls are harmless. The source and loop are taken once, so an overlapping stop or a
        // restart in between cannot make this call dispose or clear a newer loop's fields.
        var receiveCts = _receiveCts;
        var receiveLoopTask = _receiveLoopTask;
        if (receiveCts is null) return;
        // A cancelled or faulted loop surfaces as an exception from the await, and the empty catch
        // absorbs it so stopping never throws.
        try
        {
            receiveCts.Cancel();
            if (receiveLoopTask is not null)
            {
                // Because of ConfigureAwait(false), the cleanup after this await may run off the
                // UI thread.
                await receiveLoopTask.ConfigureAwait(false);
            }
        }
        catch { }
        finally
        {
            receiveCts.Dispose();
            if (_receiveCts == receiveCts)
            {
                _receiveCts = null;
                _receiveLoopTask = null;
            }
        }
    }

    #endregion

    #region 发送

    private async Task SendAsync()
    {
        if (_commService is null || string.IsNullOrWhiteSpace(SendText) || string.IsNullOrWhiteSpace(_channelKey))
            return;

        try
        {
            byte[] data;
            if (IsHexSend)
            {
                // Input that is not hex makes byte.Parse throw a FormatException, which the catch
                // below reports as a failed send.
                data = ParseHexString(SendText);
            }
            else
            {
                data = Encoding.UTF8.GetBytes(SendText);
            }

            // The counter and the entry are updated only after the service accepts the data, so a
            // failed send records only the error.
            await _commService.SendAsync(_channelKey, data);
            SendCount += data.Length;

            // The echo follows the display setting, not the input mode; hex input shown as text is
            // decoded as UTF-8.
            var displayText = IsHexDisplay ? FormatHex(data) : Encoding.UTF8.GetString(data);
            AddEntry(CommDebugDirection.Send, data, displayText, IsHexDisplay ? CommDebugFormat.Hex : CommDebugFormat.Text);
            _logger.Debug($"TCP调试发送 [{_channelKey}]: {data.Length} bytes");
        }
        catch (Exception ex)
        {
            AddEntry(CommDebugDirection.System, [], LF("SendFailedFormat", "发送失败: {0}", ex.Message), "Error");
            _logger.Error($"TCP调试发送失败 [{_channelKey}]", ex);
        }
    }

    #endregion

    #region 事件处理

    private void OnCommConnectionStateChanged(CommChnChangedEventArgs args)
    {
        // Events for other channels are ignored, and the key is matched case-insensitively.
        if (!string.Equals(args.ChannelKey, _channelKey, StringComparison.OrdinalIgnoreCase))
            return;

        // Runs inline when already on the UI thread; otherwise it blocks the raising thread until
        // the update is done.
        RunOnUiThread(() =>
        {
            IsConnected = args.IsConnected;
            if (args.IsConnected)
            {
                // 非主动连接的通道连接上了，自动启动接收
                if (!IsReceiveLoopRunning)
                {
                    // Two starts can overlap, for example during ConnectAsync, but each start
                    // stops the previous loop first, so only one loop survives.
                    AsyncUi.FireAndForget(StartReceiveLoopAsync, "TcpDebug.ExternalConnectStart");
                }
            }
            else
            {
                // Fire-and-forget because this runs inside the UI dispatch; when no loop exists
                // the stop returns at once.
                AsyncUi.FireAndForget(StopReceiveLoopAsync, "TcpDebug.StopReceive");
                AddEntry(CommDebugDirection.System, [], LF("ChannelDisconnectedExternalFormat", "通道 {0} 已断开（外部触发）", _channelKey));
            }
        });
    }

    #endregion

    #region 列表操作

    /// <summary>
    /// These overloads default to the text format and the Info level; only send and receive entries
    /// pass a hex format.
    /// </summary>
    private void AddEntry(CommDebugDirection direction, byte[] rawBytes, string displayText)
    {
        AddEntry(direction, rawBytes, displayText, CommDebugFormat.Text, "Info");
    }

    private void AddEntry(CommDebugDirection direction, byte[] rawBytes, string displayText, string level)
    {
        AddEntry(direction, rawBytes, displayText, CommDebugFormat.Text, level);
    }

    private void AddEntry(CommDebugDirection direction, byte[] rawBytes, string displayText, CommDebugFormat format, string level = "Info")
    {
        // DisplayText and Message hold the same string. Timestamp is local time taken when the
        // entry is built, which for received data is after the dispatch to the UI thread.
        var entry = new CommDebugEntryViewModel
        {
            Direction = direction,
            RawBytes = rawBytes,
            DisplayText = displayText,
            Message = displayText,
            Format = format,
            Level = level,
            Timestamp = DateTime.Now
        };

        AddEntry(entry);
    }

    /// <summary>
    /// Resets the list and both counters; the connection and the receive loop are left as they are.
    /// </summary>
    private void ClearHistory()
    {
        DebugEntries.Clear();
        SendCount = 0;
        ReceiveCount = 0;
    }

    #endregion

    #region 连接状态

    private void RefreshConnectionState()
    {
        // Without a service or a key, the view shows disconnected instead of querying the service.
        if (_commService is null || string.IsNullOrWhiteSpace(_channelKey))
        {
            IsConnected = false;
            return;
        }

        IsConnected = _commService.IsChannelConnected(_channelKey);
    }

    #endregion

    #region 数据格式化

    private static byte[] ParseHexString(string hex)
    {
        // For "0x1 A-FF", stripping leaves "1AFF", which gives bytes 0x1A and 0xFF. Odd-length
        // input such as "ABC" is left-padded to "0ABC", which gives 0x0A and 0xBC.
        var cleaned = hex.Replace(" ", "").Replace("-", "").Replace("0x", "").Replace("0X", "");
        if (cleaned.Length % 2 != 0) cleaned = "0" + cleaned;

        var bytes = new byte[cleaned.Length / 2];
        for (int i = 0; i < bytes.Length; i++)
        {
            bytes[i] = byte.Parse(cleaned.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber);
        }
        return bytes;
    }

    /// <summary>
    /// BitConverter yields "0A-BC" and the dashes become spaces, so "0A BC" parses back through
    /// ParseHexString; an empty array gives an empty string.
    /// </summary>
    private static string FormatHex(byte[] data) => BitConverter.ToString(data).Replace("-", " ");

    #endregion

    /// <summary>
    /// Localization keys get the "Comm." prefix. In LF, the args fill the placeholders of whichever
    /// text comes back, translated or fallback.
    /// </summary>
    private static string L(string key, string fallback) => Loc.T("Comm." + key, fallback);

    private static string LF(string key, string fallback, params object[] args) => string.Format(Loc.T("Comm." + key, fallback), args);

    private void RunOnUiThread(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no Application dispatcher, or when already on the UI thread, the action runs inline
        // on the calling thread.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        dispatcher.Invoke(action);
    }

    public void Dispose()
    {
        if (_commService is not null)
        {
            _commService.ConnectionStateChanged -= OnCommConnectionStateChanged;
        }
        // The receive loop is cancelled without blocking, since a loop waiting on the UI thread
        // would never end while this thread waits for it; the event is detached first so no late
        // state change restarts the loop.
        AsyncUi.FireAndForget(StopReceiveLoopAsync, "TcpDebug.Dispose");
    }
}
