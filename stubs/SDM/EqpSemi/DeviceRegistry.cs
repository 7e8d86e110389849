// Stands in for the SDM SDK's device registry base (SDM.EqpSemi.Devices.DeviceRegistry<T>): one device
// per configured entry, keyed by id; disposing the registry disposes its devices.
using SDM.Core.Abstractions;

namespace SDM.EqpSemi.Devices;

public abstract class DeviceRegistry<T> : IDisposable where T : class
{
    private readonly List<T> _devices = new();
    private readonly Dictionary<string, T> _byId = new(StringComparer.OrdinalIgnoreCase);

    /// <param name="kindName">The device kind, used in messages (e.g. "LoadPort").</param>
    protected DeviceRegistry(string kindName, ILogService? logger)
    {
        KindName = kindName;
        Logger = logger;
    }

    protected string KindName { get; }

    protected ILogService? Logger { get; }

    /// <summary>The devices in configuration order.</summary>
    public IReadOnlyList<T> Devices => _devices;

    /// <summary>Builds one device per entry; an empty or repeated id (ignoring case) throws.</summary>
    protected void AddConfigured<TCfg>(IEnumerable<TCfg>? configs, Func<TCfg, string> idOf, Func<TCfg, T> create)
    {
        foreach (var config in configs ?? Enumerable.Empty<TCfg>())
        {
            var id = idOf(config);
            if (string.IsNullOrWhiteSpace(id))
            {
                throw new InvalidOperationException($"{KindName} 配置缺少设备 ID。");
            }
            if (_byId.ContainsKey(id))
            {
                throw new InvalidOperationException($"{KindName} 设备 ID 重复：{id}");
            }
            var device = create(config);
            _byId[id] = device;
            _devices.Add(device);
        }
        Logger?.Debug($"{KindName}：已配置 {_devices.Count} 台设备");
    }

    /// <summary>The device with this id (ignoring case), or null.</summary>
    public T? Find(string deviceId) =>
        !string.IsNullOrEmpty(deviceId) && _byId.TryGetValue(deviceId, out var device) ? device : null;

    /// <summary>The device with this id; throws when there is none.</summary>
    public T Get(string deviceId) =>
        Find(deviceId) ?? throw new KeyNotFoundException($"未找到{KindName} {deviceId}");

    public void Dispose()
    {
        foreach (var device in _devices.OfType<IDisposable>())
        {
            device.Dispose();
        }
        _devices.Clear();
        _byId.Clear();
    }
}
