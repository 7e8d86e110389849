/*
 * Holds one communication channel's settings (PLC, TCP, serial, Modbus TCP, Modbus RTU) as a
 * bindable item for a generic resource-editing page. Fields that feed the derived display strings
 * (Summary, AddressDisplay, protocol name and colour, connection state) have hand-written setters
 * that raise change notifications for those strings; the others are generated by
 * ObservableProperty. BuildConnectionString picks the current protocol's fields and formats them
 * into a scheme-prefixed query string. Clone and CopyFrom copy every setting through the property
 * setters, so a copied item notifies the UI like an edited one.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using SDM.UI.Foundation.Localization;
using SDM.UI.Controls.ResourceEditing;

namespace Plugin.Platform.Communication.Wpf.ViewModels;

/// <summary>
/// 通道配置条目 — 实现 IResourceItem 供通用 ResourcePage 使用。
/// </summary>
public sealed partial class ChannelCfgItem : SDM.UI.Foundation.Mvvm.ObservableObject, IResourceItem
{
    private string _key = string.Empty;
    private string _name = string.Empty;
    private ProtocolType _protocolType = ProtocolType.Tcp;
    [ObservableProperty] private bool _isDefault;

    /// <summary>是否已连接。</summary>
    private bool _isConnected;
    // 协议级连接配置
    [ObservableProperty] private bool _isEnabled = true;
    /// <summary>
    /// Host and Port are plain fields, not generated ones, because their setters must also refresh
    /// Summary and AddressDisplay; the same pattern applies to _portName, _baudRate, _unitId,
    /// _brandKey, _modelKey, _rack and _slot.
    /// </summary>
    private string _host = "127.0.0.1";
    private int _port = 5000;
    [ObservableProperty] private int _connectTimeoutMs = 3000;
    [ObservableProperty] private int _receiveTimeoutMs = 3000;
    [ObservableProperty] private int _sendTimeoutMs = 3000;
    [ObservableProperty] private bool _autoReconnect = true;
    [ObservableProperty] private int _reconnectIntervalMs = 5000;
    [ObservableProperty] private int _receiveBufferSize = 4096;
    private string _portName = "COM1";
    private int _baudRate = 9600;
    [ObservableProperty] private int _dataBits = 8;
    /// <summary>
    /// StopBits, Parity and Handshake are kept as strings and written into the connection string
    /// as-is, e.g. "stop=One&amp;parity=None".
    /// </summary>
    [ObservableProperty] private string _stopBits = "One";
    [ObservableProperty] private string _parity = "None";
    [ObservableProperty] private string _handshake = "None";
    [ObservableProperty] private int _readTimeoutMs = 1000;
    [ObservableProperty] private int _writeTimeoutMs = 1000;
    private int _unitId = 1;
    [ObservableProperty] private int _modbusTimeoutMs = 3000;
    [ObservableProperty] private string _byteOrder = "BigEndian";
    [ObservableProperty] private int _pollingIntervalMs = 100;
    [ObservableProperty] private int _maxRetries = 3;
    [ObservableProperty] private int _sleepTime = 50;
    [ObservableProperty] private bool _isStringReverse;
    [ObservableProperty] private bool _isCheckMessageId;
    [ObservableProperty] private bool _addressStartWithZero = true;
    [ObservableProperty] private string _dataFormat = "CDAB";
    private string _brandKey = "siemens";
    private string _modelKey = "s7-1200";
    /// <summary>
    /// In the PLC case, BuildConnectionString uses DriverKey together with Host and Port; BrandKey
    /// and ModelKey appear only in Summary, and changing them does not alter DriverKey.
    /// </summary>
    [ObservableProperty] private string _driverKey = "siemens-s7-1200";
    [ObservableProperty] private int _station = 1;
    private int _rack;
    private int _slot = 1;
    [ObservableProperty] private string _cpuType = "S71200";
    [ObservableProperty] private int _s7ConnectTimeoutMs = 5000;
    [ObservableProperty] private int _s7ReadTimeoutMs = 3000;
    [ObservableProperty] private int _pduSize = 960;

    // ---- IResourceItem ----
    public string Key
    {
        get => _key;
        set => SetProperty(ref _key, value);
    }

    public string Name
    {
        get => _name;
        set {
            // SetProperty returns true only when the value actually changed, so the Summary
            // notification fires only on a real edit.
            if (SetProperty(ref _name, value))
                OnPropertyChanged(nameof(Summary));
        }
    }

    public ProtocolType ProtocolType
    {
        get => _protocolType;
        set {
            // The protocol decides the short name, display name, colour, Summary and
            // AddressDisplay, so all five are re-announced after a change.
            if (SetProperty(ref _protocolType, value))
            {
                OnPropertyChanged(nameof(ProtocolShortName));
                OnPropertyChanged(nameof(ProtocolDisplayName));
                OnPropertyChanged(nameof(ProtocolColor));
                OnPropertyChanged(nameof(Summary));
                OnPropertyChanged(nameof(AddressDisplay));
            }
        }
    }

    /// <summary>是否已打开（连接生命周期中）。UI 用于切换打开/关闭按钮。</summary>
    public bool IsConnected
    {
        get => _isConnected;
        // ConnectionStateText is derived from _isConnected, so it must be re-raised here for the
        // open/close button text to update.
        set { if (SetProperty(ref _isConnected, value)) OnPropertyChanged(nameof(ConnectionStateText)); }
    }

    // ---- UI 辅助 ----

    private static readonly Dictionary<ProtocolType, string> ProtocolShortNames = new()
    {
        [ProtocolType.Plc] = "PLC", [ProtocolType.Tcp] = "TCP",
        [ProtocolType.Com] = "COM", [ProtocolType.ModbusTcp] = "MTC", [ProtocolType.ModbusRtu] = "MRT"
    };

    /// <summary>
    /// Each protocol lookup table falls back when a protocol has no entry: the name tables use the
    /// enum's name and the colour table uses the TCP blue.
    /// </summary>
    private static readonly Dictionary<ProtocolType, string> ProtocolDisplayNames = new()
    {
        [ProtocolType.Plc] = "PLC", [ProtocolType.Tcp] = "TCP",
        [ProtocolType.Com] = "COM", [ProtocolType.ModbusTcp] = "Modbus TCP", [ProtocolType.ModbusRtu] = "Modbus RTU"
    };

    private static readonly Dictionary<ProtocolType, string> ProtocolColors = new()
    {
        [ProtocolType.Plc] = "#F97316", [ProtocolType.Tcp] = "#4B8DF8",
        [ProtocolType.Com] = "#22C55E", [ProtocolType.ModbusTcp] = "#8B5CF6", [ProtocolType.ModbusRtu] = "#EC4899"
    };

    public string ProtocolShortName => ProtocolShortNames.TryGetValue(_protocolType, out var s) ? s : _protocolType.ToString();
    public string ProtocolDisplayName => ProtocolDisplayNames.TryGetValue(_protocolType, out var s) ? s : _protocolType.ToString();
    public string ProtocolColor => ProtocolColors.TryGetValue(_protocolType, out var s) ? s : "#4B8DF8";
    /// <summary>
    /// Both texts are localized on every read, so a language switch shows up the next time the
    /// property is read.
    /// </summary>
    public string ConnectionStateText => _isConnected ? L("Online", "在线") : L("NotConnected", "未连接");

    /// <summary>
    /// Prefixes the key with "Comm." and passes the fallback text along, e.g. L("Online", "在线")
    /// looks up "Comm.Online".
    /// </summary>
    private static string L(string key, string fallback) => Loc.T("Comm." + key, fallback);

    /// <summary>配置摘要（用于列表行）。</summary>
    public string Summary => _protocolType switch
    {
        ProtocolType.Plc => $"{ProtocolDisplayName} · {_host}:{_port} · {_brandKey}/{_modelKey}",
        ProtocolType.Tcp => $"{ProtocolDisplayName} · {_host}:{_port}",
        ProtocolType.Com => $"{ProtocolDisplayName} · {_portName} @ {_baudRate}",
        ProtocolType.ModbusTcp => $"{ProtocolDisplayName} · {_host}:{_port} (ID:{_unitId})",
        ProtocolType.ModbusRtu => $"{ProtocolDisplayName} · {_portName} @ {_baudRate} (ID:{_unitId})",
        _ => ProtocolDisplayName,
    };

    /// <summary>紧凑地址关键信息（用于表格一行内展示）。</summary>
    public string AddressDisplay => _protocolType switch
    {
        ProtocolType.Plc => $"{_host}:{_port}",
        ProtocolType.Tcp => $"{_host}:{_port}",
        ProtocolType.Com => $"{_portName} @ {_baudRate}",
        ProtocolType.ModbusTcp => $"{_host}:{_port}",
        ProtocolType.ModbusRtu => $"{_portName} @ {_baudRate}",
        _ => string.Empty,
    };

    // ---- 地址相关属性（变更时通知 Summary 和 AddressDisplay）----

    public string Host
    {
        get => _host;
        set { if (SetProperty(ref _host, value)) { OnPropertyChanged(nameof(Summary)); OnPropertyChanged(nameof(AddressDisplay)); } }
    }

    public int Port
    {
        get => _port;
        set { if (SetProperty(ref _port, value)) { OnPropertyChanged(nameof(Summary)); OnPropertyChanged(nameof(AddressDisplay)); } }
    }

    public string PortName
    {
        get => _portName;
        set { if (SetProperty(ref _portName, value)) { OnPropertyChanged(nameof(Summary)); OnPropertyChanged(nameof(AddressDisplay)); } }
    }

    public int BaudRate
    {
        get => _baudRate;
        set { if (SetProperty(ref _baudRate, value)) { OnPropertyChanged(nameof(Summary)); OnPropertyChanged(nameof(AddressDisplay)); } }
    }

    public int UnitId
    {
        get => _unitId;
        // UnitId raises only Summary because AddressDisplay never shows the unit id.
        set { if (SetProperty(ref _unitId, value)) OnPropertyChanged(nameof(Summary)); }
    }

    /// <summary>PLC 品牌标识。切换品牌时重置型号。</summary>
    public string BrandKey
    {
        get => _brandKey;
        // Clearing ModelKey goes through its setter, which raises Summary a second time; any
        // caller setting both must set BrandKey first or the model is wiped.
        set { if (SetProperty(ref _brandKey, value)) { OnPropertyChanged(nameof(Summary)); ModelKey = string.Empty; } }
    }

    /// <summary>PLC 具体机型标识。</summary>
    public string ModelKey
    {
        get => _modelKey;
        set { if (SetProperty(ref _modelKey, value)) OnPropertyChanged(nameof(Summary)); }
    }

    /// <summary>S7 机架号。</summary>
    public int Rack
    {
        get => _rack;
        set { if (SetProperty(ref _rack, value)) OnPropertyChanged(nameof(Summary)); }
    }

    /// <summary>S7 槽位。</summary>
    public int Slot
    {
        get => _slot;
        set { if (SetProperty(ref _slot, value)) OnPropertyChanged(nameof(Summary)); }
    }

    // ---- 连接串构建 ----

    public string BuildConnectionString() => _protocolType switch
    {
        ProtocolType.Plc => $"plc://{Host}:{Port}?driver={DriverKey}",
        ProtocolType.Tcp => $"tcp://{Host}:{Port}?connectTimeoutMs={ConnectTimeoutMs}&receiveTimeoutMs={ReceiveTimeoutMs}&sendTimeoutMs={SendTimeoutMs}",
        ProtocolType.Com => $"serial://{PortName}?baud={BaudRate}&data={DataBits}&stop={StopBits}&parity={Parity}&handshake={Handshake}&readTimeoutMs={ReadTimeoutMs}&writeTimeoutMs={WriteTimeoutMs}",
        ProtocolType.ModbusTcp => $"modbus-tcp://{Host}:{Port}?slave={UnitId}&timeoutMs={ModbusTimeoutMs}&sleepTime={SleepTime}&isStringReverse={IsStringReverse}&isCheckMessageId={IsCheckMessageId}&addressStartWithZero={AddressStartWithZero}&dataFormat={DataFormat}",
        ProtocolType.ModbusRtu => $"modbus-rtu://{PortName}?baud={BaudRate}&data={DataBits}&stop={StopBits}&parity={Parity}&handshake={Handshake}&slave={UnitId}&timeoutMs={ModbusTimeoutMs}&sleepTime={SleepTime}&isStringReverse={IsStringReverse}&addressStartWithZero={AddressStartWithZero}&dataFormat={DataFormat}",
        _ => string.Empty,
    };

    // ---- IResourceItem 快照 / From ----

    public string DisplayName => Name;
    /// <summary>
    /// DisplayName and StatusText mirror Name and Summary for the IResourceItem interface.
    /// </summary>
    public string StatusText => Summary;
    /// <summary>
    /// The copy starts from field defaults and then takes every setting; _isConnected is not
    /// copied, so a clone always starts out not connected.
    /// </summary>
    public IResourceItem Clone()
    {
        var copy = new ChannelCfgItem();
        copy.CopyValuesFrom(this);
        return copy;
    }

    public void CopyFrom(IResourceItem source)
    {
        // A null source or one of another IResourceItem type fails the pattern match and leaves
        // this item unchanged without error.
        if (source is ChannelCfgItem s)
        {
            CopyValuesFrom(s);
        }
    }

    /// <summary>
    /// Assigning through the properties, not the fields, makes each changed value raise its own and
    /// its dependent notifications; unchanged values stay silent.
    /// </summary>
    private void CopyValuesFrom(ChannelCfgItem s)
    {
        Key = s.Key;
        Name = s.Name;
        ProtocolType = s.ProtocolType;
        IsDefault = s.IsDefault;
        IsEnabled = s.IsEnabled;
        Host = s.Host;
        Port = s.Port;
        ConnectTimeoutMs = s.ConnectTimeoutMs;
        ReceiveTimeoutMs = s.ReceiveTimeoutMs;
        SendTimeoutMs = s.SendTimeoutMs;
        AutoReconnect = s.AutoReconnect;
        ReconnectIntervalMs = s.ReconnectIntervalMs;
        ReceiveBufferSize = s.ReceiveBufferSize;
        PortName = s.PortName;
        BaudRate = s.BaudRate;
        DataBits = s.DataBits;
        StopBits = s.StopBits;
        Parity = s.Parity;
        Handshake = s.Handshake;
        ReadTimeoutMs = s.ReadTimeoutMs;
        WriteTimeoutMs = s.WriteTimeoutMs;
        UnitId = s.UnitId;
        ModbusTimeoutMs = s.ModbusTimeoutMs;
        ByteOrder = s.ByteOrder;
        PollingIntervalMs = s.PollingIntervalMs;
        MaxRetries = s.MaxRetries;
        SleepTime = s.SleepTime;
        IsStringReverse = s.IsStringReverse;
        IsCheckMessageId = s.IsCheckMessageId;
        AddressStartWithZero = s.AddressStartWithZero;
        DataFormat = s.DataFormat;
        // BrandKey must be copied before ModelKey: its setter clears the model, and reversing the
        // order would leave ModelKey empty.
        BrandKey = s.BrandKey;
        ModelKey = s.ModelKey;
        DriverKey = s.DriverKey;
        Station = s.Station;
        Rack = s.Rack;
        Slot = s.Slot;
        CpuType = s.CpuType;
        S7ConnectTimeoutMs = s.S7ConnectTimeoutMs;
        S7ReadTimeoutMs = s.S7ReadTimeoutMs;
        PduSize = s.PduSize;
        // These two are raised explicitly because no setter announces DisplayName or StatusText,
        // even though Name and Summary may have just changed.
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(StatusText));
    }
}
