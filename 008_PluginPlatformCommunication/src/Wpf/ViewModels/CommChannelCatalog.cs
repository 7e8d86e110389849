/*
 * Loads the communication channel definitions from the machine document into an observable list of
 * editable items, and writes that whole list back when saving. The constructor calls Load, which
 * opens the edit session that Save later needs and renews. Each item is flattened into a
 * definition holding a connection string plus string metadata. Reading runs the reverse way and
 * falls back to a default for each key that is missing or unreadable. Single-channel Apply is
 * refused, so changes take effect only through Save.
 */
using System.Collections.ObjectModel;
using System.Windows;

using SDM.Core;
using SDM.Core.Abstractions;
using SDM.Core.Cfg;
using SDM.Core.Cfg.Options;
using SDM.Core.Hardware;
using SDM.Machine.Configuration;
using SDM.UI.Controls.ResourceEditing;
using SDM.UI.Foundation.Localization;

using Plugin.Platform.Communication.Services;
using Plugin.Platform.Communication.Wpf.Views;

namespace Plugin.Platform.Communication.Wpf.ViewModels;

public sealed class CommChannelCatalog : IResourceEditingCatalog<ChannelCfgItem>
{
    private readonly IMachineDocument _document;
    private readonly ICommService _commService;
    private readonly PlcDriverRegistry _plcDriverRegistry;
    private readonly PlcChannelResolver _plcChannelResolver;
    private readonly ILogService _logger;

    /// <summary>
    /// Edit session opened by Load. Each Save replaces it with a copy that carries the document's
    /// new baseline, and Save throws while it is still null.
    /// </summary>
    private MachineDefinitionEdit? _edit;

    public CommChannelCatalog(
        IMachineDocument document,
        ICommService commService,
        PlcDriverRegistry plcDriverRegistry,
        PlcChannelResolver plcChannelResolver,
        ILogService logger)
    {
        _document = document;
        _commService = commService;
        _plcDriverRegistry = plcDriverRegistry;
        _plcChannelResolver = plcChannelResolver;
        _logger = logger;
        // Items must exist before Load runs, because Load fills this collection.
        Items = [];
        Load();
    }

    public ObservableCollection<ChannelCfgItem> Items { get; }

    public bool SupportsApply => false;

    public ChannelCfgItem CreateNew()
    {
        // The key takes the next comm slot after the keys already in the list. The name number is
        // the count before the add, so after removals it can repeat an existing name (two items
        // left gives "...2" even if one is already named so).
        var channel = new ChannelCfgItem
        {
            Key = HardwareResourceKeys.Comm(HardwareResourceKeys.NextCommSlot(Items.Select(item => item.Key))),
            Name = LF("ChannelDefaultNameFormat", "通道{0}", Items.Count),
            ProtocolType = ProtocolType.Tcp,
        };
        Items.Add(channel);
        return channel;
    }

    /// <summary>
    /// Removes the item from the list only; the document changes on the next Save.
    /// </summary>
    public void Remove(ChannelCfgItem item) => Items.Remove(item);

    /// <summary>
    /// Always throws, which matches SupportsApply returning false.
    /// </summary>
    public void Apply(ChannelCfgItem item) =>
        throw new InvalidOperationException("通信配置需保存后统一激活，不能单独更新运行通道。");

    public void Save()
    {
        var edit = _edit ?? throw new InvalidOperationException("请先加载设备文档。");
        // Every item is rebuilt from the current list, so removed items drop out of the saved
        // configuration.
        var channels = Items.Select(BuildDef).ToList();
        edit.Definition.Communication = new CommOptions
        {
            Channels = channels,
            DefaultChannel = channels.FirstOrDefault(definition => definition.IsDefault)?.Key ?? string.Empty,
        };
        // The with-expression keeps the edit but swaps in the baseline returned by the document,
        // so later saves compare against what was just written.
        _edit = edit with { Baseline = _document.Save(edit) };
        _logger.Info($"通讯配置已保存，重启整机后生效: {Items.Count} 个通道");
    }

    public FrameworkElement CreateEditorView(ChannelCfgItem working) =>
        new CommChannelEditor
        {
            DataContext = new ChannelEditViewModel(
                working,
                _plcDriverRegistry,
                _plcChannelResolver,
                _commService,
                _logger),
        };

    /// <summary>
    /// Fills Items from the document and skips null entries and entries with blank keys. It then
    /// sorts the list by name, ignoring case. Any failure is logged and rethrown, so a failed load
    /// makes the constructor throw.
    /// </summary>
    private void Load()
    {
        try
        {
            _edit = _document.BeginEdit();
            var comm = _edit.Definition.Communication;
            // A null channel list or a null default key is treated as empty instead of failing.
            var definitions = comm.Channels ?? [];
            var defaultChannel = comm.DefaultChannel ?? string.Empty;
            foreach (var definition in definitions)
            {
                if (definition is null || string.IsNullOrWhiteSpace(definition.Key))
                {
                    continue;
                }

                Items.Add(CreateChannelFromDef(definition, defaultChannel));
            }
            // ObservableCollection has no in-place sort, so the sorted copy is taken first and the
            // collection is cleared and refilled from it.
            var ordered = Items.OrderBy(ch => ch.Name, StringComparer.OrdinalIgnoreCase).ToList();
            Items.Clear();
            foreach (var ch in ordered) Items.Add(ch);
        }
        catch (Exception ex)
        {
            _logger.Error("设备文档加载失败，通信配置不可编辑。", ex);
            throw;
        }

        _logger.Info($"加载通讯通道配置: {Items.Count} 个通道");
    }

    private CommChannelDef BuildDef(ChannelCfgItem ch) =>
        new()
        {
            Key = ch.Key,
            Name = ch.Name,
            ConnectionString = ch.BuildConnectionString(),
            IsDefault = ch.IsDefault,
            Metadata = BuildMetadata(ch),
        };

    /// <summary>
    /// Writes every general key for every protocol, using ToString on each value, so a bool is
    /// stored as "True"/"False" and a port of 502 as "502". GetValue reads these strings back.
    /// </summary>
    private static Dictionary<string, string> BuildMetadata(ChannelCfgItem channel)
    {
        var metadata = new Dictionary<string, string>
        {
            ["ProtocolType"] = channel.ProtocolType.ToString(),
            ["IsEnabled"] = channel.IsEnabled.ToString(),
            ["Host"] = channel.Host,
            ["Port"] = channel.Port.ToString(),
            ["ConnectTimeoutMs"] = channel.ConnectTimeoutMs.ToString(),
            ["ReceiveTimeoutMs"] = channel.ReceiveTimeoutMs.ToString(),
            ["SendTimeoutMs"] = channel.SendTimeoutMs.ToString(),
            ["AutoReconnect"] = channel.AutoReconnect.ToString(),
            ["ReconnectIntervalMs"] = channel.ReconnectIntervalMs.ToString(),
            ["ReceiveBufferSize"] = channel.ReceiveBufferSize.ToString(),
            ["PortName"] = channel.PortName,
            ["BaudRate"] = channel.BaudRate.ToString(),
            ["DataBits"] = channel.DataBits.ToString(),
            ["StopBits"] = channel.StopBits,
            ["Parity"] = channel.Parity,
            ["Handshake"] = channel.Handshake,
            ["ReadTimeoutMs"] = channel.ReadTimeoutMs.ToString(),
            ["WriteTimeoutMs"] = channel.WriteTimeoutMs.ToString(),
            ["UnitId"] = channel.UnitId.ToString(),
            ["ModbusTimeoutMs"] = channel.ModbusTimeoutMs.ToString(),
            ["ByteOrder"] = channel.ByteOrder,
            ["PollingIntervalMs"] = channel.PollingIntervalMs.ToString(),
            ["MaxRetries"] = channel.MaxRetries.ToString(),
            ["SleepTime"] = channel.SleepTime.ToString(),
            ["IsStringReverse"] = channel.IsStringReverse.ToString(),
            ["IsCheckMessageId"] = channel.IsCheckMessageId.ToString(),
            ["AddressStartWithZero"] = channel.AddressStartWithZero.ToString(),
            ["DataFormat"] = channel.DataFormat,
        };

        // PLC-only keys are written only for Plc channels. For any other protocol, reading these
        // keys falls back to their defaults.
        if (channel.ProtocolType == ProtocolType.Plc)
        {
            metadata["BrandKey"] = channel.BrandKey;
            metadata["ModelKey"] = channel.ModelKey;
            metadata["DriverKey"] = channel.DriverKey;
            metadata["Station"] = channel.Station.ToString();
            metadata["Rack"] = channel.Rack.ToString();
            metadata["Slot"] = channel.Slot.ToString();
            metadata["CpuType"] = channel.CpuType;
            metadata["S7ConnectTimeoutMs"] = channel.S7ConnectTimeoutMs.ToString();
            metadata["S7ReadTimeoutMs"] = channel.S7ReadTimeoutMs.ToString();
            metadata["PduSize"] = channel.PduSize.ToString();
        }

        return metadata;
    }

    private ChannelCfgItem CreateChannelFromDef(CommChannelDef definition, string defaultChannel)
    {
        var metadata = definition.Metadata ?? [];
        var protocolType = definition.ConnectionString.StartsWith("plc://", StringComparison.OrdinalIgnoreCase)
            ? ProtocolType.Plc
            : ParseEnum(metadata, "ProtocolType", ProtocolType.Tcp);

        return new ChannelCfgItem
        {
            Key = definition.Key,
            Name = definition.Name,
            ProtocolType = protocolType,
            IsDefault = definition.IsDefault || string.Equals(definition.Key, defaultChannel, StringComparison.OrdinalIgnoreCase),
            IsEnabled = GetValue(metadata, "IsEnabled", true),
            Host = GetValue(metadata, "Host", "127.0.0.1"),
            Port = GetValue(metadata, "Port", protocolType == ProtocolType.ModbusTcp ? 502 : 5000),
            ConnectTimeoutMs = GetValue(metadata, "ConnectTimeoutMs", 3000),
            ReceiveTimeoutMs = GetValue(metadata, "ReceiveTimeoutMs", 3000),
            SendTimeoutMs = GetValue(metadata, "SendTimeoutMs", 3000),
            AutoReconnect = GetValue(metadata, "AutoReconnect", true),
            ReconnectIntervalMs = GetValue(metadata, "ReconnectIntervalMs", 5000),
            ReceiveBufferSize = GetValue(metadata, "ReceiveBufferSize", 4096),
            PortName = GetValue(metadata, "PortName", "COM1"),
            BaudRate = GetValue(metadata, "BaudRate", 9600),
            DataBits = GetValue(metadata, "DataBits", 8),
            StopBits = GetValue(metadata, "StopBits", "One"),
            Parity = GetValue(metadata, "Parity", "None"),
            Handshake = GetValue(metadata, "Handshake", "None"),
            ReadTimeoutMs = GetValue(metadata, "ReadTimeoutMs", 1000),
            WriteTimeoutMs = GetValue(metadata, "WriteTimeoutMs", 1000),
            UnitId = GetValue(metadata, "UnitId", 1),
            ModbusTimeoutMs = GetValue(metadata, "ModbusTimeoutMs", 3000),
            ByteOrder = GetValue(metadata, "ByteOrder", "BigEndian"),
            PollingIntervalMs = GetValue(metadata, "PollingIntervalMs", 100),
            MaxRetries = GetValue(metadata, "MaxRetries", 3),
            SleepTime = GetValue(metadata, "SleepTime", 50),
            IsStringReverse = GetValue(metadata, "IsStringReverse", false),
            IsCheckMessageId = GetValue(metadata, "IsCheckMessageId", false),
            AddressStartWithZero = GetValue(metadata, "AddressStartWithZero", true),
            DataFormat = GetValue(metadata, "DataFormat", "CDAB"),
            BrandKey = GetValue(metadata, "BrandKey", "siemens"),
            ModelKey = GetValue(metadata, "ModelKey", "s7-1200"),
            DriverKey = GetValue(metadata, "DriverKey", string.Empty),
            Station = GetValue(metadata, "Station", 1),
            Rack = GetValue(metadata, "Rack", 0),
            Slot = GetValue(metadata, "Slot", 1),
            CpuType = GetValue(metadata, "CpuType", "S71200"),
            S7ConnectTimeoutMs = GetValue(metadata, "S7ConnectTimeoutMs", 5000),
            S7ReadTimeoutMs = GetValue(metadata, "S7ReadTimeoutMs", 3000),
            PduSize = GetValue(metadata, "PduSize", 960),
        };
    }

    /// <summary>
    /// True for the Tcp, Com, ModbusTcp and ModbusRtu protocols and false for Plc and any other
    /// value.
    /// </summary>
    private static bool SupportsCommServiceProtocol(ChannelCfgItem channel) =>
        channel.ProtocolType is
            ProtocolType.Tcp or
            ProtocolType.Com or
            ProtocolType.ModbusTcp or ProtocolType.ModbusRtu;

    /// <summary>
    /// Uses the case-sensitive Enum.TryParse overload, so "ModbusRtu" parses but "modbusrtu" falls
    /// back to the default. A missing key also yields the default.
    /// </summary>
    private static TEnum ParseEnum<TEnum>(
        IReadOnlyDictionary<string, string> metadata,
        string key,
        TEnum defaultValue) where TEnum : struct =>
        metadata.TryGetValue(key, out var value) && Enum.TryParse<TEnum>(value, out var parsed)
            ? parsed
            : defaultValue;

    /// <summary>
    /// A missing or blank value returns the default. Otherwise Convert.ChangeType converts the
    /// string using the current culture. A failed conversion is caught and also gives the default,
    /// so "abc" read for ConnectTimeoutMs yields 3000.
    /// </summary>
    private static T GetValue<T>(
        IReadOnlyDictionary<string, string> metadata,
        string key,
        T defaultValue)
    {
        if (!metadata.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value))
        {
            return defaultValue;
        }

        try
        {
            return (T)Convert.ChangeType(value, typeof(T));
        }
        catch
        {
            return defaultValue;
        }
    }

    /// <summary>
    /// Looks up "Comm.&lt;key&gt;" through Loc.T with the given fallback, then fills the {0}-style
    /// placeholders from args.
    /// </summary>
    private static string LF(string key, string fallback, params object[] args) =>
        string.Format(Loc.T($"{KeyPrefix}.{key}", fallback), args);

    private const string KeyPrefix = "Comm";
}
