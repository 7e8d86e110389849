using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SDM.Communication;
using SDM.Communication.Abstractions;
using SDM.Communication.Modbus;
using SDM.Communication.Serial;
using SDM.Communication.Tcp;
using SDM.Core.Abstractions;
using SDM.Core.Cfg.Options;
using SDM.Machine.Configuration;
using SDM.Plugin.SDK.Logging;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Platform.Communication.Services;

/// <summary>
/// 基于 CommunicationManager 的通信封装（单例） —— 插件通信唯一实现
/// 负责按配置创建、管理多通道通信。
/// </summary>
[Singleton<ICommService>]
public class CommService : ICommService, IDisposable
{
    /// <summary>
    /// Largest number of bytes one ReceiveAsync or ListenAsync call returns. A longer received
    /// chunk is split, and the rest stays at the front of the buffer for the next call.
    /// </summary>
    private const int DefaultReceiveLength = 1024;
    /// <summary>
    /// Used when a tcp URI gives no port. Uri.Port is -1 for these custom schemes when the port is
    /// omitted.
    /// </summary>
    private const int DefaultTcpPort = 5000;
    /// <summary>
    /// Fallback timeout for tcp, serial and modbus-tcp when no timeoutMs option is given.
    /// modbus-rtu uses its own 3000 ms default instead.
    /// </summary>
    private const int DefaultTimeoutMs = 5000;

    /// <summary>
    /// Holds only channels that ConnectAsync registered. A defined channel that was never
    /// connected, or was disconnected, is absent here.
    /// </summary>
    private readonly CommunicationManager _communicationManager = new();
    /// <summary>
    /// Every definition with a managed scheme, keyed by trimmed key and compared without regard to
    /// case, so "PLC" and "plc" are the same channel.
    /// </summary>
    private readonly ConcurrentDictionary<string, CommChannelDef> _channelDefinitions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One buffer per registered channel. It is created in AttachChannelEvents and disposed on
    /// disconnect or re-attach, which also ends any pending listen on it.
    /// </summary>
    private readonly ConcurrentDictionary<string, ChannelReceiveBuffer> _receiveBuffers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keeps the exact handler delegates so they can be unsubscribed later. It also keeps the
    /// connection string the channel was built from, which ConnectAsync compares to decide whether
    /// a reconnect is needed.
    /// </summary>
    private readonly ConcurrentDictionary<string, ChannelEventSubscription> _channelSubscriptions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Serialises the load path only. Upserts and removals made outside a load are not taken under
    /// this lock.
    /// </summary>
    private readonly object _channelDefinitionsSync = new();
    private readonly ILogService? _logger;
    private readonly IActiveMachineDefinition _definition;
    private readonly IMachineDocument _document;
    /// <summary>
    /// Null only while no definitions exist. SetDefaultChannel keeps it and the stored IsDefault
    /// flags in agreement.
    /// </summary>
    private string? _defaultChannelKey;
    /// <summary>
    /// Set at the end of a successful load. A load that throws leaves it false, so the next access
    /// tries again.
    /// </summary>
    private bool _channelDefinitionsLoaded;
    /// <summary>
    /// Gates SaveChannelDefinitionsAsync. It is set by upsert and remove, and cleared by a load or
    /// a completed save.
    /// </summary>
    private bool _channelDefinitionsChanged;
    private bool _disposed;

    /// <summary>
    /// 初始化通信服务实例
    /// </summary>
    public CommService(IActiveMachineDefinition definition, IMachineDocument document, ILogService? logger = null)
    {
        _logger = logger;
        _definition = definition;
        _document = document;
    }

    /// <summary>
    /// 是否有任一已注册通道处于已连接状态
    /// </summary>
    public bool IsConnected
    {
        get
        {
            // Counts only channels registered in the manager, so a service with definitions but no
            // connected channel reports false.
            return _communicationManager.GetChannelKeys()
                .Select(key => _communicationManager.GetChannel(key))
                .Any(channel => channel?.IsConnected == true);
        }
    }

    /// <summary>
    /// 通信连接状态变更事件 参数为（通道名 是否已连接）
    /// </summary>
    public event Action<CommChnChangedEventArgs>? ConnectionStateChanged;

    /// <summary>
    /// 当前默认通道名称。
    /// </summary>
    public string? DefaultChannelKey
    {
        get
        {
            // Reading the default can trigger the first load from the machine definition.
            EnsureChannelDefinitionsLoaded();
            return _defaultChannelKey;
        }
    }

    /// <summary>
    /// 键：通道名 值：是否已连接
    /// </summary>
    protected void OnConnectionStateChanged(string channelKey, bool connected)
    {
        // Raised synchronously on the calling thread, which can be a library event thread when it
        // comes from the handler attached in AttachChannelEvents.
        ConnectionStateChanged?.Invoke(new CommChnChangedEventArgs(channelKey, connected));
    }

    /// <summary>
    /// 获取通道定义。
    /// </summary>
    public IReadOnlyList<CommChannelDef> GetChannelDefinitions()
    {
        EnsureChannelDefinitionsLoaded();
        // Returns copies, so callers cannot change stored definitions. Each copy's IsDefault is
        // recomputed from _defaultChannelKey, and the list is ordered by display name rather than
        // key.
        return _channelDefinitions.Values
            .Select(CloneDef)
            .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <inheritdoc cref="ICommService.GetChannel"/>
    public ICommChannel GetChannel(string key)
    {
        // Turns TryGetChannel's false result into a KeyNotFoundException naming the key.
        return TryGetChannel(key, out var channel)
            ? channel!
            : throw new KeyNotFoundException($"通信通道 '{key}' 不存在。");
    }

    /// <inheritdoc cref="ICommService.TryGetChannel"/>
    public bool TryGetChannel(string key, out ICommChannel? channel)
    {
        EnsureChannelDefinitionsLoaded();
        var normalizedKey = NormalizeChannelKey(key);
        // Only the definition is checked. The returned handle exists whether or not the channel is
        // connected.
        if (!_channelDefinitions.ContainsKey(normalizedKey))
        {
            channel = null;
            return false;
        }

        // A new, lightweight handle is created per call and stores only the key. If the definition
        // is later removed, its Name and Protocol throw KeyNotFoundException.
        channel = new ConfiguredChannel(this, normalizedKey);
        return true;
    }

    /// <summary>
    /// 保存或更新通道定义。
    /// </summary>
    public void UpsertChannelDef(CommChannelDef definition)
    {
        ArgumentNullException.ThrowIfNull(definition);

        var normalizedKey = NormalizeChannelKey(definition.Key);
        var normalizedConnectionString = NormalizeConnectionString(definition.ConnectionString);

        // 先校验并创建实例，确保参数有效（如果创建失败会抛出异常）
        CreateChannel(normalizedKey, normalizedConnectionString, out _).Dispose();

        // The metadata is copied with a case-insensitive comparer, so later changes to the
        // caller's dictionary do not reach the stored definition.
        var metadata = definition.Metadata is null
            ? null
            : new Dictionary<string, string>(definition.Metadata, StringComparer.OrdinalIgnoreCase);

        // A definition becomes the default either on request or when no default exists yet. For
        // example, the first channel added to an empty service becomes the default even with
        // IsDefault false. During a load the default is reset to null beforehand, so the first
        // managed entry is flagged this way.
        var isDefault = definition.IsDefault || string.IsNullOrWhiteSpace(_defaultChannelKey);
        // An existing definition with the same key (ignoring case) is replaced wholesale.
        // Connected channels are not touched until ConnectAsync sees the changed connection
        // string.
        _channelDefinitions[normalizedKey] = new CommChannelDef
        {
            Key = normalizedKey,
            Name = string.IsNullOrWhiteSpace(definition.Name) ? normalizedKey : definition.Name.Trim(),
            ConnectionString = normalizedConnectionString,
            IsDefault = isDefault,
            Metadata = metadata
        };

        if (isDefault)
        {
            // SetDefaultChannel also clears IsDefault on every other stored definition, so at most
            // one stays flagged.
            SetDefaultChannel(normalizedKey);
        }

        // Also set when called from the loader, which resets the flag to false once loading
        // finishes.
        _channelDefinitionsChanged = true;
        _logger?.Debug($"已保存通道定义: {normalizedKey}");
    }

    /// <summary>
    /// 删除通道定义。
    /// </summary>
    public async Task<bool> RemoveChannelDefAsync(string name, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        var channelKey = NormalizeChannelKey(name);

        // An unknown key returns false without touching any live channel or the default.
        if (!_channelDefinitions.TryRemove(channelKey, out _))
        {
            return false;
        }

        _channelDefinitionsChanged = true;

        try
        {
            // ignoreMissing lets a definition that was never connected be removed quietly. Only a
            // stray buffer, if any, is dropped.
            await DisconnectInternalAsync(channelKey, ct, ignoreMissing: true).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates after the definition has already been removed, so the
            // default reassignment below does not run in that case.
            throw;
        }
        catch (Exception ex)
        {
            // Other disconnect failures are only logged, so the removal still reports true.
            _logger?.Warn($"删除通道时断开连接失败: {channelKey}, {ex.Message}");
        }

        if (string.Equals(_defaultChannelKey, channelKey, StringComparison.OrdinalIgnoreCase))
        {
            // The new default is the alphabetically first remaining key, ignoring case. Removing
            // default "B" while "a" and "C" remain picks "a". When nothing remains, the default
            // stays null.
            var nextDefault = _channelDefinitions.Keys
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
            _defaultChannelKey = null;

            if (!string.IsNullOrWhiteSpace(nextDefault))
            {
                SetDefaultChannel(nextDefault);
            }
        }

        _logger?.Info($"已删除通道定义: {channelKey}");
        return true;
    }

    /// <summary>
    /// 加载当前工序内通道定义。
    /// </summary>
    public Task LoadChannelDefinitionsAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        // Runs synchronously and reloads from the machine definition. This discards definitions
        // upserted or removed since the previous load and resets the changed flag.
        LoadChannelDefinitionsCore(ct);
        return Task.CompletedTask;
    }

    /// <summary>
    /// 将当前通道定义持久化到当前工序配置。
    /// </summary>
    public Task SaveChannelDefinitionsAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        EnsureChannelDefinitionsLoaded();
        // Only definitions changed through this service since the load are written, so what the
        // settings editor saved in the meantime is not overwritten with the loaded set.
        if (!_channelDefinitionsChanged)
        {
            return Task.CompletedTask;
        }

        // Edits the machine document rather than the captured definition that loading reads from.
        var edit = _document.BeginEdit();
        var oldComm = edit.Definition.Communication;
        var savedChannels = oldComm.Channels ?? new List<CommChannelDef>();
        var oldDefaultChannel = oldComm.DefaultChannel ?? string.Empty;
        var currentChannels = GetChannelDefinitions();
        // Saved entries whose scheme this service does not manage are carried over unchanged.
        // Saved tcp, serial and modbus entries are dropped and replaced by the current
        // definitions, so a managed channel removed here disappears from the document.
        var combined = savedChannels
            .Where(x => x != null && !SupportsManagedProtocol(x.ConnectionString))
            .ToList();
        combined.AddRange(currentChannels);
        var savedDefaultChannel = oldDefaultChannel;
        // The old default is kept only if it names a carried-over unmanaged channel. Otherwise
        // this service's default is used, or the old value if there is none. For example, an old
        // default "plc" with a tcp string and a current default "scale" saves "scale".
        if (string.IsNullOrWhiteSpace(savedDefaultChannel)
            || !combined.Any(x => string.Equals(x.Key, savedDefaultChannel, StringComparison.OrdinalIgnoreCase)
                && !SupportsManagedProtocol(x.ConnectionString)))
        {
            savedDefaultChannel = _defaultChannelKey ?? oldDefaultChannel;
        }

        edit.Definition.Communication = new CommOptions
        {
            Channels = combined,
            DefaultChannel = savedDefaultChannel
        };
        _document.Save(edit);
        // Cleared only after Save returns. If Save throws, the flag stays set and a later call
        // writes again.
        _channelDefinitionsChanged = false;
        _logger?.Info($"已保存通信通道定义: {combined.Count} 个");
        return Task.CompletedTask;
    }

    /// <summary>
    /// 按通道连接字符串创建并连接指定名称的通道
    /// </summary>
    public async Task ConnectAsync(string name, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        EnsureChannelDefinitionsLoaded();

        var channelKey = NormalizeChannelKey(name);
        var definition = GetRequiredChannelDef(channelKey);
        var connectionString = definition.ConnectionString;
        // A channel already registered under this key is either reused or torn down before a new
        // one is built.
        var existingChannel = _communicationManager.GetChannel(channelKey);
        if (existingChannel != null)
        {
            // Reuse requires a live connection and the same connection string, compared without
            // regard to case. A definition changed by UpsertChannelDef since the last connect
            // therefore forces a reconnect with the new string.
            if (existingChannel.IsConnected
                && _channelSubscriptions.TryGetValue(channelKey, out var subscription)
                && string.Equals(subscription.ConnectionString, connectionString, StringComparison.OrdinalIgnoreCase))
            {
                _logger?.Debug($"通道 {channelKey} 已连接，跳过重复连接");
                return;
            }

            // CancellationToken.None keeps the caller's token from stopping the teardown of the
            // old channel partway.
            await DisconnectInternalAsync(
                channelKey,
                CancellationToken.None,
                ignoreMissing: true).ConfigureAwait(false);
        }

        // Parsing errors (FormatException, NotSupportedException) surface here, before anything is
        // registered or subscribed.
        var channel = CreateChannel(channelKey, connectionString, out var receiveTimeoutMs);
        // Handlers and the buffer are in place before registration and connection, so the
        // channel's own Connected transition and any early data are captured.
        AttachChannelEvents(channelKey, channel, connectionString, receiveTimeoutMs);

        if (!_communicationManager.RegisterChannel(channelKey, channel))
        {
            // Registration failed, so the subscription, buffer and channel created just above are
            // undone before throwing.
            DetachChannelEvents(channelKey);
            RemoveReceiveBuffer(channelKey);
            channel.Dispose();
            throw new InvalidOperationException($"通道 {channelKey} 已注册");
        }

        try
        {
            var connected = await _communicationManager.ConnectChannelAsync(channelKey, ct).ConfigureAwait(false);
            if (!connected)
            {
                // The InvalidOperationException thrown next is also caught by the general handler
                // below. That handler logs it and runs a second disconnect, which finds no channel
                // and only drops any leftover buffer.
                await DisconnectInternalAsync(channelKey, CancellationToken.None, ignoreMissing: true).ConfigureAwait(false);
                throw new InvalidOperationException($"连接通道失败: {channelKey}");
            }
        }
        catch (OperationCanceledException)
        {
            _logger?.Warn($"连接通道被取消: {channelKey}");
            await DisconnectInternalAsync(channelKey, CancellationToken.None, ignoreMissing: true).ConfigureAwait(false);
            throw;
        }
        catch (Exception ex)
        {
            // Structured error log with channel key and message fields. The exception is rethrown
            // after cleanup.
            LogEvent.Error(_logger, "Comm.Channel.Error", ex, ("channel", channelKey), ("error", ex.Message));

            await DisconnectInternalAsync(channelKey, CancellationToken.None, ignoreMissing: true).ConfigureAwait(false);
            throw;
        }

        LogEvent.Info(_logger, "Comm.Channel.Connected", ("channel", channelKey));
        // Raised here in addition to any Connected notification the channel's own event produced
        // during connection.
        OnConnectionStateChanged(channelKey, true);
    }

    /// <inheritdoc cref="ICommService.TestConnectionAsync" />
    public async Task TestConnectionAsync(string connectionString, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        var normalizedConnectionString = NormalizeConnectionString(connectionString);
        // The test channel is never registered with the manager or given handlers or a buffer, so
        // it cannot clash with a configured channel.
        var channel = CreateChannel("ConnectionTest", normalizedConnectionString, out _);
        try
        {
            var connected = await channel.ConnectAsync(ct).ConfigureAwait(false);
            if (!connected)
            {
                throw new InvalidOperationException("连接测试失败。");
            }

            // Disconnects with CancellationToken.None so a token cancelled after connecting does
            // not leave the test connection open. The finally block disposes the channel in every
            // case.
            await channel.DisconnectAsync(CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            channel.Dispose();
        }
    }

    /// <inheritdoc cref="ICommService.DisconnectAsync"/>
    public Task DisconnectAsync(string name, CancellationToken ct = default)
    {
        // With ignoreMissing false, disconnecting a channel that is not registered throws
        // KeyNotFoundException.
        return DisconnectInternalAsync(name, ct, ignoreMissing: false);
    }

    /// <inheritdoc cref="ICommService.SendAsync"/>
    public async Task SendAsync(string name, byte[] data, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(data);

        var channelKey = NormalizeChannelKey(name);
        // Called only for its checks. It throws InvalidOperationException for a defined but
        // unconnected channel and KeyNotFoundException for an unknown one.
        GetConnectedChannel(channelKey);

        try
        {
            var sent = await _communicationManager.SendAsync(channelKey, data, ct).ConfigureAwait(false);
            if (!sent)
            {
                // This exception is caught by the general handler below, which logs it before
                // rethrowing.
                throw new InvalidOperationException($"通道 {channelKey} 发送失败");
            }

            _logger?.Debug($"通道 {channelKey} 发送 {data.Length} 字节");
        }
        catch (OperationCanceledException)
        {
            _logger?.Warn($"通道 {channelKey} 发送被取消");
            throw;
        }
        catch (Exception ex)
        {
            _logger?.Error($"通道 {channelKey} 发送失败", ex);
            throw;
        }
    }

    /// <inheritdoc cref="ICommService.ReceiveAsync"/>
    public Task<byte[]> ReceiveAsync(string name, CancellationToken ct = default)
    {
        // Waits at most the channel's receive timeout from its connection string, then throws
        // TimeoutException.
        return ReceiveFromChannelAsync(name, DefaultReceiveLength, bounded: true, ct);
    }

    /// <inheritdoc cref="ICommService.ListenAsync"/>
    public Task<byte[]> ListenAsync(string name, CancellationToken ct = default)
    {
        // Waits with no timeout, until data arrives, ct is cancelled or the buffer is disposed by
        // a disconnect.
        return ReceiveFromChannelAsync(name, DefaultReceiveLength, bounded: false, ct);
    }

    /// <summary>
    /// 查询通道是否已连接
    /// </summary>
    public bool IsChannelConnected(string name)
    {
        // Returns false for an unknown or unregistered key, but throws ArgumentException for a
        // blank or non-ASCII key.
        return _communicationManager.GetChannel(NormalizeChannelKey(name))?.IsConnected == true;
    }

    /// <inheritdoc cref="ICommService.ReadModbus"/>
    public byte[] ReadModbus(string name, string address, int length)
    {
        // The Modbus calls are synchronous. They reach the device through the channel's
        // IModbusChannel capability after the connection check.
        return GetModbusChannel(name).ReadModbus(address, length);
    }

    /// <inheritdoc cref="ICommService.ReadModbusTyped"/>
    public object? ReadModbusTyped(string name, string address, string dataType, int length)
    {
        return GetModbusChannel(name).ReadTyped(address, dataType, length);
    }

    /// <inheritdoc cref="ICommService.WriteModbus"/>
    public void WriteModbus(string name, string address, byte[] value)
    {
        ArgumentNullException.ThrowIfNull(value);
        GetModbusChannel(name).WriteModbus(address, value);
    }

    /// <inheritdoc cref="ICommService.WriteModbusTyped"/>
    public void WriteModbusTyped(string name, string address, string dataType, object? rawValue)
    {
        GetModbusChannel(name).WriteTyped(address, dataType, rawValue);
    }

    private void EnsureChannelDefinitionsLoaded()
    {
        // Double-checked lock: the flag is read again inside the lock so two first callers load
        // only once.
        if (_channelDefinitionsLoaded)
        {
            return;
        }

        lock (_channelDefinitionsSync)
        {
            if (_channelDefinitionsLoaded)
            {
                return;
            }

            // LoadChannelDefinitionsCore takes the same lock again. Monitor locks are re-entrant,
            // so this nesting does not deadlock.
            LoadChannelDefinitionsCore(CancellationToken.None);
        }
    }

    /// <summary>
    /// 从配置加载 Channels 列表并校验、登记对应的通道定义
    /// </summary>
    private void LoadChannelDefinitionsCore(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        lock (_channelDefinitionsSync)
        {
            ct.ThrowIfCancellationRequested();

            // Reads from a snapshot of the active definition, while saving writes through the
            // document edit.
            var commOptions = _definition.Capture().Communication;
            var channelOptions = commOptions.Channels ?? new List<CommChannelDef>();

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Clears definitions and default only. Channels already registered in the manager stay
            // connected.
            _channelDefinitions.Clear();
            _defaultChannelKey = null;

            foreach (var channelOption in channelOptions)
            {
                ct.ThrowIfCancellationRequested();
                // Entries with an empty, unparsable or unmanaged connection string are skipped,
                // not rejected. Saving carries them over untouched.
                if (channelOption == null || !SupportsManagedProtocol(channelOption.ConnectionString))
                {
                    continue;
                }

                var normalizedKey = NormalizeChannelKey(channelOption.Key);
                // A duplicate key that differs only in case aborts the load with the dictionary
                // partly filled and the loaded flag still false.
                if (!seen.Add(normalizedKey))
                    throw new InvalidOperationException($"通信通道 Key 重复: '{normalizedKey}'（Key 比较不区分大小写）。");
                // The upsert builds and disposes a channel to validate the string, so one bad
                // connection string aborts the whole load.
                UpsertChannelDef(channelOption);
            }

            // A configured default that names a skipped or missing key is ignored. The default
            // then stays whichever entry the upserts flagged: the first managed entry, or a later
            // one marked IsDefault.
            var configuredDefaultChannel = commOptions.DefaultChannel;
            if (!string.IsNullOrWhiteSpace(configuredDefaultChannel))
            {
                var normalizedDefaultChannel = NormalizeChannelKey(configuredDefaultChannel);
                if (_channelDefinitions.ContainsKey(normalizedDefaultChannel))
                {
                    SetDefaultChannel(normalizedDefaultChannel);
                }
            }
            else if (_channelDefinitions.Count > 0 && string.IsNullOrWhiteSpace(_defaultChannelKey))
            {
                SetDefaultChannel(_channelDefinitions.Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).First());
            }

            _channelDefinitionsLoaded = true;
            _channelDefinitionsChanged = false;

            _logger?.Info($"已加载通信通道定义: {_channelDefinitions.Count} 个");
        }
    }

    /// <summary>
    /// 根据连接字符串创建通信通道实例
    /// </summary>
    private ICommunicationChannel CreateChannel(string channelKey, string connectionString, out int receiveTimeoutMs)
    {
        if (!Uri.TryCreate(connectionString, UriKind.Absolute, out var uri))
        {
            throw new FormatException($"连接串格式无效: {connectionString}");
        }

        return uri.Scheme.ToLowerInvariant() switch
        {
            "tcp" => CreateTcpChannel(uri, out receiveTimeoutMs),
            "serial" => CreateSerialChannel(uri, out receiveTimeoutMs),
            "modbus-tcp" => CreateModbusTcpChannel(uri, out receiveTimeoutMs),
            "modbus-rtu" => CreateModbusRtuChannel(uri, out receiveTimeoutMs),
            _ => throw new NotSupportedException($"不支持的协议: {uri.Scheme}")
        };
    }

    /// <summary>
    /// 创建 TCP 客户端通道
    /// </summary>
    private static ICommunicationChannel CreateTcpChannel(Uri uri, out int receiveTimeoutMs)
    {
        if (string.IsNullOrWhiteSpace(uri.Host))
        {
            throw new FormatException("TCP 连接串缺少主机名");
        }

        var options = ParseQueryParams(uri.Query);
        ValidateSupportedOptions("tcp", options, "timeoutMs", "connectTimeoutMs", "receiveTimeoutMs", "sendTimeoutMs");
        // timeoutMs is only the fallback for the three specific timeouts and is not passed on by
        // itself.
        var defaultTimeoutMs = ParsePositiveIntOption(options, "timeoutMs", DefaultTimeoutMs);
        receiveTimeoutMs = ParsePositiveIntOption(options, "receiveTimeoutMs", defaultTimeoutMs);
        var sendTimeoutMs = ParsePositiveIntOption(options, "sendTimeoutMs", defaultTimeoutMs);
        // An omitted port (-1) falls back to 5000.
        var port = uri.Port > 0 ? uri.Port : DefaultTcpPort;
        if (port is < 1 or > 65535)
        {
            throw new FormatException($"TCP 端口无效: {uri.Port}");
        }

        var cfg = new TcpClientCfg
        {
            RemoteHost = uri.Host,
            RemotePort = port,
            ConnectTimeoutMs = ParsePositiveIntOption(options, "connectTimeoutMs", defaultTimeoutMs),
            ReceiveTimeoutMs = receiveTimeoutMs,
            SendTimeoutMs = sendTimeoutMs,
            EnableAutoReconnect = false
        };
        return new TcpClientChannel(cfg);
    }

    /// <summary>
    /// 创建串口通道
    /// </summary>
    private static ICommunicationChannel CreateSerialChannel(Uri uri, out int receiveTimeoutMs)
    {
        // 串口通道支持的参数：baud、data、stop、parity、handshake、
        // timeoutMs（默认读写超时）、readTimeoutMs（覆盖读取超时）、writeTimeoutMs（覆盖写入超时）。
        var options = ParseQueryParams(uri.Query);
        ValidateSupportedOptions(
            "serial",
            options,
            "baud",
            "data",
            "stop",
            "parity",
            "handshake",
            "timeoutMs",
            "readTimeoutMs",
            "writeTimeoutMs");

        // readTimeoutMs also becomes the receive buffer's wait limit for ReceiveAsync, returned
        // through the out parameter.
        var defaultTimeoutMs = ParsePositiveIntOption(options, "timeoutMs", DefaultTimeoutMs);
        receiveTimeoutMs = ParsePositiveIntOption(options, "readTimeoutMs", defaultTimeoutMs);

        var cfg = new SerialPortCfg
        {
            PortName = ParseSerialPortName(uri),
            BaudRate = ParsePositiveIntOption(options, "baud", 9600),
            DataBits = ParseRangeIntOption(options, "data", 8, 5, 8),
            StopBits = ParseStopBitsOption(options),
            Parity = ParseParityOption(options),
            Handshake = ParseHandshakeOption(options),
            ReadTimeoutMs = receiveTimeoutMs,
            WriteTimeoutMs = ParsePositiveIntOption(options, "writeTimeoutMs", defaultTimeoutMs),
        };

        return new SerialPortChannel(cfg);
    }

    /// <summary>
    /// 创建 Modbus TCP 通道
    /// </summary>
    private static ICommunicationChannel CreateModbusTcpChannel(Uri uri, out int receiveTimeoutMs)
    {
        var options = ParseQueryParams(uri.Query);
        ValidateSupportedOptions(
            "modbus-tcp",
            options,
            "slave",
            "timeoutMs",
            "sleepTime",
            "isStringReverse",
            "isCheckMessageId",
            "addressStartWithZero",
            "dataFormat");

        // timeoutMs is both the Modbus client timeout and the buffer timeout. Raw receives on
        // Modbus channels are rejected anyway.
        receiveTimeoutMs = ParsePositiveIntOption(options, "timeoutMs", DefaultTimeoutMs);
        var cfg = new ModbusTcpCfg
        {
            Host = uri.Host,
            Port = uri.Port > 0 ? uri.Port : 502,
            SlaveId = (byte)ParseRangeIntOption(options, "slave", 1, 1, 247),
            TimeoutMs = receiveTimeoutMs,
            SleepTime = ParsePositiveIntOption(options, "sleepTime", 50),
            IsStringReverse = ParseBoolOption(options, "isStringReverse", false),
            IsCheckMessageId = ParseBoolOption(options, "isCheckMessageId", false),
            AddressStartWithZero = ParseBoolOption(options, "addressStartWithZero", true),
            DataFormat = options.TryGetValue("dataFormat", out var dataFormatStr) ? dataFormatStr : "CDAB",
        };

        return new ModbusTcpClient(cfg);
    }

    /// <summary>
    /// 创建 Modbus RTU 通道
    /// </summary>
    private static ICommunicationChannel CreateModbusRtuChannel(Uri uri, out int receiveTimeoutMs)
    {
        var options = ParseQueryParams(uri.Query);
        ValidateSupportedOptions(
            "modbus-rtu",
            options,
            "baud",
            "data",
            "stop",
            "parity",
            "handshake",
            "slave",
            "timeoutMs",
            "sleepTime",
            "isStringReverse",
            "addressStartWithZero",
            "dataFormat",
            "rtsEnable");

        // The RTU default timeout is 3000 ms, unlike the 5000 ms used by the other schemes.
        receiveTimeoutMs = ParsePositiveIntOption(options, "timeoutMs", 3000);
        var cfg = new ModbusRtuCfg
        {
            PortName = ParseSerialPortName(uri),
            BaudRate = ParsePositiveIntOption(options, "baud", 9600),
            DataBits = ParseRangeIntOption(options, "data", 8, 5, 8),
            StopBits = ParseStopBitsOption(options),
            Parity = ParseParityOption(options),
            SlaveId = (byte)ParseRangeIntOption(options, "slave", 1, 1, 247),
            TimeoutMs = receiveTimeoutMs,
            RtsEnable = ParseBoolOption(options, "rtsEnable", true),
            SleepTime = ParsePositiveIntOption(options, "sleepTime", 50),
            IsStringReverse = ParseBoolOption(options, "isStringReverse", false),
            AddressStartWithZero = ParseBoolOption(options, "addressStartWithZero", true),
            DataFormat = options.TryGetValue("dataFormat", out var dataFormatStr) ? dataFormatStr : "CDAB",
        };

        return new ModbusRtuClient(cfg);
    }

    private void AttachChannelEvents(string channelKey, ICommunicationChannel channel, string connectionString, int receiveTimeoutMs)
    {
        // Any earlier subscription and buffer for this key are removed first, so only one buffer
        // per key ever receives data.
        DetachChannelEvents(channelKey);
        RemoveReceiveBuffer(channelKey);

        var buffer = new ChannelReceiveBuffer(channelKey, receiveTimeoutMs);
        _receiveBuffers[channelKey] = buffer;

        EventHandler<DataReceivedEventArgs> dataReceived = (_, e) =>
        {
            // Empty chunks are dropped because each queued chunk releases one read. A zero-length
            // chunk would make a read return an empty array.
            if (e.Data.Length > 0)
            {
                buffer.Enqueue(e.Data);
            }
        };

        // Only Connected and Disconnected are forwarded to subscribers. Any other state the
        // library reports is ignored.
        EventHandler<ConnectionStateChangedEventArgs> connectionStateChanged = (_, e) =>
        {
            if (e.NewState == ConnectionState.Connected)
            {
                OnConnectionStateChanged(channelKey, true);
            }
            else if (e.NewState == ConnectionState.Disconnected)
            {
                OnConnectionStateChanged(channelKey, false);
            }
        };

        // Channel errors are only logged. They neither disconnect the channel nor raise
        // ConnectionStateChanged.
        EventHandler<CommunicationErrorEventArgs> errorOccurred = (_, e)
            => LogEvent.Error(_logger, "Comm.Channel.Error", e.Exception,
                ("channel", channelKey), ("error", e.Message));

        channel.DataReceived += dataReceived;
        channel.ConnectionStateChanged += connectionStateChanged;
        channel.ErrorOccurred += errorOccurred;

        // Stores the connection string for ConnectAsync's comparison and the handlers so
        // DetachChannelEvents can remove these same delegates.
        _channelSubscriptions[channelKey] = new ChannelEventSubscription(
            channel,
            connectionString,
            dataReceived,
            connectionStateChanged,
            errorOccurred);
    }

    private void DetachChannelEvents(string channelKey)
    {
        // A key with no subscription is a no-op, so detaching twice does nothing.
        if (!_channelSubscriptions.TryRemove(channelKey, out var subscription))
        {
            return;
        }

        subscription.Channel.DataReceived -= subscription.DataReceived;
        subscription.Channel.ConnectionStateChanged -= subscription.ConnectionStateChanged;
        subscription.Channel.ErrorOccurred -= subscription.ErrorOccurred;
    }

    private void RemoveReceiveBuffer(string channelKey)
    {
        if (_receiveBuffers.TryRemove(channelKey, out var buffer))
        {
            // Disposing the buffer cancels any ListenAsync waiting on it.
            buffer.Dispose();
        }
    }

    private async Task DisconnectInternalAsync(string name, CancellationToken ct, bool ignoreMissing)
    {
        ct.ThrowIfCancellationRequested();

        var channelKey = NormalizeChannelKey(name);
        var channel = _communicationManager.GetChannel(channelKey);
        if (channel == null)
        {
            // Lets callers clean up quietly: only a leftover buffer is dropped, and no event is
            // raised.
            if (ignoreMissing)
            {
                RemoveReceiveBuffer(channelKey);
                return;
            }

            throw new KeyNotFoundException($"通道 {channelKey} 不存在");
        }

        try
        {
            // Handlers stay attached while the manager unregisters the channel, so state changes
            // raised during that step still reach subscribers. The cleanup below runs only if
            // unregistration succeeds.
            await _communicationManager.UnregisterChannelAsync(channelKey, ct).ConfigureAwait(false);
            DetachChannelEvents(channelKey);
            RemoveReceiveBuffer(channelKey);
        }
        catch (OperationCanceledException)
        {
            _logger?.Warn($"断开通道被取消: {channelKey}");
            throw;
        }
        catch (Exception ex)
        {
            _logger?.Error($"断开通道失败: {channelKey}", ex);
            throw;
        }

        LogEvent.Info(_logger, "Comm.Channel.Disconnected", ("channel", channelKey));
        OnConnectionStateChanged(channelKey, false);
    }

    private async Task<byte[]> ReceiveFromChannelAsync(string name, int maxLength, bool bounded, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        var channelKey = NormalizeChannelKey(name);
        var channel = GetConnectedChannel(channelKey);
        // Modbus channels are rejected before the buffer lookup because their data is read through
        // ReadModbus and ReadModbusTyped.
        if (channel is IModbusChannel)
        {
            throw new NotSupportedException("Modbus 通道不支持原始字节接收，请使用 ReadModbus/WriteModbus");
        }

        if (!_receiveBuffers.TryGetValue(channelKey, out var buffer))
        {
            throw new InvalidOperationException($"通道 {channelKey} 接收缓冲不可用");
        }

        try
        {
            // Returns at most maxLength bytes, taken from the oldest received chunk.
            var data = await buffer.ReadAsync(maxLength, bounded, ct).ConfigureAwait(false);
            _logger?.Debug($"通道 {channelKey} 接收 {data.Length} 字节");
            return data;
        }
        catch (OperationCanceledException)
        {
            _logger?.Warn($"通道 {channelKey} 接收被取消");
            throw;
        }
        catch (Exception ex)
        {
            _logger?.Error($"通道 {channelKey} 接收失败", ex);
            throw;
        }
    }

    private ICommunicationChannel GetConnectedChannel(string name)
    {
        var channelKey = NormalizeChannelKey(name);
        var channel = _communicationManager.GetChannel(channelKey);
        if (channel == null)
        {
            // A defined but unconnected channel gets InvalidOperationException, and an unknown key
            // gets KeyNotFoundException. For example, sending on a configured "plc" before
            // ConnectAsync reports "not connected".
            if (_channelDefinitions.ContainsKey(channelKey))
            {
                throw new InvalidOperationException($"通道 {channelKey} 未连接");
            }

            throw new KeyNotFoundException($"通道 {channelKey} 不存在");
        }

        if (!channel.IsConnected)
        {
            throw new InvalidOperationException($"通道 {channelKey} 未连接");
        }

        return channel;
    }

    private IModbusChannel GetModbusChannel(string name)
    {
        var channelKey = NormalizeChannelKey(name);
        GetConnectedChannel(channelKey);
        // The connection check runs first, so a disconnected channel reports that error rather
        // than a capability error.
        return _communicationManager.GetRequiredCapability<IModbusChannel>(channelKey);
    }

    private CommChannelDef GetRequiredChannelDef(string channelKey)
    {
        if (!_channelDefinitions.TryGetValue(channelKey, out var definition))
        {
            throw new KeyNotFoundException($"通道定义不存在: {channelKey}");
        }

        return definition;
    }

    private void SetDefaultChannel(string channelKey)
    {
        var normalizedKey = NormalizeChannelKey(channelKey);
        // Only a defined key can become the default.
        if (!_channelDefinitions.ContainsKey(normalizedKey))
        {
            throw new KeyNotFoundException($"默认通道不存在: {normalizedKey}");
        }

        _defaultChannelKey = normalizedKey;
        // IsDefault is changed in place on the stored instances. Copies already returned by
        // GetChannelDefinitions keep their old flag.
        foreach (var kvp in _channelDefinitions)
        {
            kvp.Value.IsDefault = string.Equals(kvp.Key, normalizedKey, StringComparison.OrdinalIgnoreCase);
        }
    }

    private CommChannelDef CloneDef(CommChannelDef source)
    {
        return new CommChannelDef
        {
            Key = source.Key,
            Name = source.Name,
            ConnectionString = source.ConnectionString,
            IsDefault = string.Equals(source.Key, _defaultChannelKey, StringComparison.OrdinalIgnoreCase),
            Metadata = source.Metadata is null
                ? null
                : new Dictionary<string, string>(source.Metadata, StringComparer.OrdinalIgnoreCase)
        };
    }

    private static bool SupportsManagedProtocol(string? connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return false;
        }

        if (!Uri.TryCreate(connectionString, UriKind.Absolute, out var uri))
        {
            return false;
        }

        // These four schemes must match the switch in CreateChannel. Otherwise a load could accept
        // a string that cannot be built, and a save could drop or duplicate entries.
        return uri.Scheme.Equals("tcp", StringComparison.OrdinalIgnoreCase)
            || uri.Scheme.Equals("serial", StringComparison.OrdinalIgnoreCase)
            || uri.Scheme.Equals("modbus-tcp", StringComparison.OrdinalIgnoreCase)
            || uri.Scheme.Equals("modbus-rtu", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 从串口 URI 中解析端口名称（兼容 serial://COM3 和 serial:///COM3 两种格式）
    /// </summary>
    private static string ParseSerialPortName(Uri uri)
    {
        // A device path of several segments, such as serial:///tmp/ttyA, keeps its leading '/'.
        var rawPortName = !string.IsNullOrWhiteSpace(uri.Host)
            ? Uri.UnescapeDataString(uri.Host)
            : Uri.UnescapeDataString(uri.Segments.Length > 2 ? uri.AbsolutePath.TrimEnd('/') : uri.AbsolutePath.Trim('/'));

        if (string.IsNullOrWhiteSpace(rawPortName))
        {
            throw new FormatException("串口连接串缺少端口名称");
        }

        // COM names are upper-cased to undo the host lower-casing. Other names, such as
        // "/dev/ttyUSB0", keep their case.
        return rawPortName.StartsWith("com", StringComparison.OrdinalIgnoreCase)
            ? rawPortName.ToUpperInvariant()
            : rawPortName;
    }

    /// <summary>
    /// 解析串口停止位选项（none/one/1/two/2/onepointfive/1.5）
    /// </summary>
    private static StopBits ParseStopBitsOption(IReadOnlyDictionary<string, string> options)
    {
        if (!options.TryGetValue("stop", out var value))
        {
            return StopBits.One;
        }

        // Values are trimmed and matched without regard to case. Anything else, such as "3",
        // throws FormatException.
        return value.Trim().ToLowerInvariant() switch
        {
            "none" => StopBits.None,
            "one" or "1" => StopBits.One,
            "two" or "2" => StopBits.Two,
            "onepointfive" or "1.5" => StopBits.OnePointFive,
            _ => throw new FormatException($"参数 stop 的值无效: {value}")
        };
    }

    /// <summary>
    /// 解析串口校验位选项（none/odd/even/mark/space）
    /// </summary>
    private static Parity ParseParityOption(IReadOnlyDictionary<string, string> options)
    {
        if (!options.TryGetValue("parity", out var value))
        {
            return Parity.None;
        }

        return value.Trim().ToLowerInvariant() switch
        {
            "none" => Parity.None,
            "odd" => Parity.Odd,
            "even" => Parity.Even,
            "mark" => Parity.Mark,
            "space" => Parity.Space,
            _ => throw new FormatException($"参数 parity 的值无效: {value}")
        };
    }

    /// <summary>
    /// 解析串口流控制选项（none/xonxoff/rtscts/rtsxonxoff）
    /// </summary>
    private static Handshake ParseHandshakeOption(IReadOnlyDictionary<string, string> options)
    {
        if (!options.TryGetValue("handshake", out var value))
        {
            return Handshake.None;
        }

        // "rtscts" maps to RequestToSend and "rtsxonxoff" to RequestToSendXOnXOff. The names are
        // matched after trimming and lower-casing.
        return value.Trim().ToLowerInvariant() switch
        {
            "none" => Handshake.None,
            "xonxoff" => Handshake.XOnXOff,
            "rtscts" => Handshake.RequestToSend,
            "rtsxonxoff" => Handshake.RequestToSendXOnXOff,
            _ => throw new FormatException($"参数 handshake 的值无效: {value}")
        };
    }

    /// <summary>
    /// 解析连接串中的查询参数字符串为字典
    /// </summary>
    private static Dictionary<string, string> ParseQueryParams(string query)
    {
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(query))
        {
            return options;
        }

        // Example: "?baud=19200&parity=even" gives two entries. An empty pair from "&&" or a
        // trailing "&" is skipped.
        var pairs = query.TrimStart('?').Split('&', StringSplitOptions.None);
        foreach (var pair in pairs)
        {
            if (string.IsNullOrWhiteSpace(pair))
            {
                continue;
            }

            var separatorIndex = pair.IndexOf('=');
            // "=5" (no name) and "baud=" (no value) throw. "a=b=c" splits at the first '=' into
            // "a" and "b=c".
            if (separatorIndex <= 0 || separatorIndex == pair.Length - 1)
            {
                throw new FormatException($"连接串参数格式无效: {pair}");
            }

            var key = Uri.UnescapeDataString(pair[..separatorIndex]);
            var value = Uri.UnescapeDataString(pair[(separatorIndex + 1)..]);
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new FormatException($"连接串参数名不能为空: {pair}");
            }

            // A repeated key is overwritten, so the last occurrence wins.
            options[key] = value;
        }

        return options;
    }

    private static void ValidateSupportedOptions(string scheme, IReadOnlyDictionary<string, string> options, params string[] supportedOptions)
    {
        var supportedOptionSet = new HashSet<string>(supportedOptions, StringComparer.OrdinalIgnoreCase);
        foreach (var key in options.Keys)
        {
            // Names are compared without regard to case, and any unknown name throws. A misspelt
            // option such as "baudrate" fails instead of being silently ignored.
            if (!supportedOptionSet.Contains(key))
            {
                throw new FormatException($"{scheme} 连接串包含不支持的参数: {key}");
            }
        }
    }

    /// <summary>
    /// 解析正整数类型的连接串选项
    /// </summary>
    private static int ParsePositiveIntOption(IReadOnlyDictionary<string, string> options, string key, int defaultValue)
    {
        if (!options.TryGetValue(key, out var value))
        {
            return defaultValue;
        }

        // Zero, negative and non-numeric values throw. For example, "timeoutMs=0" is a
        // FormatException rather than "no timeout".
        if (!int.TryParse(value, out var parsed) || parsed <= 0)
        {
            throw new FormatException($"参数 {key} 的值无效: {value}");
        }

        return parsed;
    }

    /// <summary>
    /// 解析指定范围的整数类型连接串选项
    /// </summary>
    private static int ParseRangeIntOption(IReadOnlyDictionary<string, string> options, string key, int defaultValue, int min, int max)
    {
        // The positive check runs first, and the default value also goes through the range check.
        var value = ParsePositiveIntOption(options, key, defaultValue);
        if (value < min || value > max)
        {
            throw new FormatException($"参数 {key} 的值超出范围 [{min}, {max}]: {value}");
        }

        return value;
    }

    /// <summary>
    /// 解析布尔类型连接串选项（true/false）
    /// </summary>
    private static bool ParseBoolOption(IReadOnlyDictionary<string, string> options, string key, bool defaultValue)
    {
        if (!options.TryGetValue(key, out var value))
        {
            return defaultValue;
        }

        // bool.TryParse accepts "true" or "false" in any case, but not "1", "0" or "yes".
        if (!bool.TryParse(value, out var parsed))
        {
            throw new FormatException($"参数 {key} 的值无效: {value}");
        }

        return parsed;
    }

    private static string NormalizeChannelKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("通道 Key 不能为空", nameof(key));
        var normalized = key.Trim();
        // After trimming, " plc1 " becomes "plc1". "plc 1" and keys with characters above 127
        // throw.
        if (normalized.Any(ch => ch > 127 || char.IsWhiteSpace(ch) || char.IsControl(ch)))
            throw new ArgumentException("通道 Key 必须为不含空白的 ASCII", nameof(key));
        return normalized;
    }

    /// <summary>
    /// 规范化连接串（去首尾空白）
    /// </summary>
    private static string NormalizeConnectionString(string connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            throw new ArgumentException("连接串不能为空", nameof(connectionString));
        }

        // Only the ends are trimmed. The URI itself is checked later by CreateChannel.
        return connectionString.Trim();
    }

    /// <summary>
    /// 释放资源，断开并清理所有通道
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        // Handlers are removed before the manager is disposed, so teardown events do not reach
        // buffers about to be disposed. Iterating Keys while removing is allowed on a
        // ConcurrentDictionary.
        foreach (var channelKey in _channelSubscriptions.Keys)
        {
            DetachChannelEvents(channelKey);
        }

        _communicationManager.Dispose();
        // Disposing each buffer also cancels pending ListenAsync calls. The definitions dictionary
        // is left as it was.
        foreach (var buffer in _receiveBuffers.Values)
        {
            buffer.Dispose();
        }

        _receiveBuffers.Clear();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// 通道事件订阅记录（封装通道和三个事件处理器）
    /// </summary>
    private sealed record ChannelEventSubscription(
        ICommunicationChannel Channel,
        string ConnectionString,
        EventHandler<DataReceivedEventArgs> DataReceived,
        EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged,
        EventHandler<CommunicationErrorEventArgs> ErrorOccurred);

    /// <summary>
    /// A stateless handle: every member looks up the owner by key on each access, so it always
    /// reflects the current definition and connection state.
    /// </summary>
    private sealed class ConfiguredChannel : ICommChannel
    {
        private CommService _owner;
        private string _key;

        public ConfiguredChannel(CommService owner, string key)
        {
            _owner = owner;
            _key = key;
        }

        public string Key => _key;

        public string Name => _owner.GetRequiredChannelDef(_key).Name;

        /// <summary>
        /// The stored connection string is parsed again on each read, and the scheme is returned
        /// lower-cased.
        /// </summary>
        public string Protocol => new Uri(_owner.GetRequiredChannelDef(_key).ConnectionString).Scheme;

        public bool IsConnected => _owner.IsChannelConnected(_key);

        public Task ConnectAsync(CancellationToken ct = default) => _owner.ConnectAsync(_key, ct);

        public Task DisconnectAsync(CancellationToken ct = default) => _owner.DisconnectAsync(_key, ct);

        public Task SendAsync(byte[] data, CancellationToken ct = default) => _owner.SendAsync(_key, data, ct);

        public Task<byte[]> ReceiveAsync(CancellationToken ct = default) => _owner.ReceiveAsync(_key, ct);

        public Task<byte[]> ListenAsync(CancellationToken ct = default) => _owner.ListenAsync(_key, ct);
    }

    /// <summary>
    /// Queue of received chunks paired with a semaphore whose count equals the number of queued
    /// chunks. Each read first takes one count and then dequeues exactly one chunk.
    /// </summary>
    private sealed class ChannelReceiveBuffer : IDisposable
    {
        private readonly string _channelKey;
        private readonly int _receiveTimeoutMs;
        private readonly Queue<byte[]> _receivedChunks = new();
        private readonly SemaphoreSlim _receivedSignal = new(0);
        private readonly CancellationTokenSource _disposeCts = new();
        private readonly object _sync = new();

        public ChannelReceiveBuffer(string channelKey, int receiveTimeoutMs)
        {
            _channelKey = channelKey;
            _receiveTimeoutMs = receiveTimeoutMs;
        }

        /// <summary>
        /// Runs on the library's event thread. The chunk is queued under the lock before the
        /// semaphore is released, so a woken reader always finds it.
        /// </summary>
        public void Enqueue(byte[] data)
        {
            lock (_sync)
            {
                _receivedChunks.Enqueue(data);
            }

            _receivedSignal.Release();
        }

        public async Task<byte[]> ReadAsync(int maxLength, bool bounded, CancellationToken ct)
        {
            if (maxLength <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(maxLength));
            }

            if (bounded)
            {
                // Bounded reads wait at most the channel's receive timeout, taken from the
                // connection string when the buffer was created; unbounded reads (ListenAsync)
                // wait until data arrives, ct is cancelled or the buffer is disposed.
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeoutCts.CancelAfter(_receiveTimeoutMs);
                try
                {
                    await _receivedSignal.WaitAsync(timeoutCts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested && !ct.IsCancellationRequested)
                {
                    throw new TimeoutException($"通道 {_channelKey} 接收超时({_receiveTimeoutMs}ms)");
                }
            }
            else
            {
                // The semaphore wait is wrapped with the dispose token so disposal ends the await
                // even when ct never fires.
                await _receivedSignal.WaitAsync(ct).WaitAsync(_disposeCts.Token).ConfigureAwait(false);
            }

            lock (_sync)
            {
                // A count was taken above, so the queue is not empty here.
                var data = _receivedChunks.Dequeue();
                if (data.Length <= maxLength)
                {
                    return data;
                }

                // Example: a 1500-byte chunk with maxLength 1024 returns the first 1024 bytes, and
                // the remaining 476 go back to the front of the queue.
                var result = new byte[maxLength];
                Array.Copy(data, result, maxLength);
                var remainder = new byte[data.Length - maxLength];
                Array.Copy(data, maxLength, remainder, 0, remainder.Length);
                RequeueFront(remainder);
                // Releases the count for the requeued remainder, keeping the semaphore count equal
                // to the queue length.
                _receivedSignal.Release();
                return result;
            }
        }

        private void RequeueFront(byte[] data)
        {
            // Rebuilds the queue so the remainder comes before later chunks, keeping bytes in
            // arrival order.
            var remaining = _receivedChunks.ToArray();
            _receivedChunks.Clear();
            _receivedChunks.Enqueue(data);
            foreach (var item in remaining)
            {
                _receivedChunks.Enqueue(item);
            }
        }

        public void Dispose()
        {
            // Disposing the semaphore alone would leave a pending listen waiting forever, so the
            // wait is cancelled first.
            _disposeCts.Cancel();
            _receivedSignal.Dispose();
        }
    }
}
