// Stands in for the SDM platform SDK's CommunicationManager (SDM.Communication): a registry of named
// channels (keys compared without case) that connects, sends through, unregisters and disposes them.
using System.Collections.Concurrent;
using SDM.Communication.Abstractions;

namespace SDM.Communication;

public sealed class CommunicationManager : IDisposable
{
    private readonly ConcurrentDictionary<string, ICommunicationChannel> _channels = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Adds the channel under the key; false when the key is already taken.</summary>
    public bool RegisterChannel(string key, ICommunicationChannel channel) => _channels.TryAdd(key, channel);

    public ICommunicationChannel? GetChannel(string key) => _channels.TryGetValue(key, out var channel) ? channel : null;

    public IReadOnlyCollection<string> GetChannelKeys() => _channels.Keys.ToList();

    /// <summary>The channel under the key seen as T (for example IModbusChannel).</summary>
    public T GetRequiredCapability<T>(string key) where T : class
    {
        var channel = GetChannel(key) ?? throw new KeyNotFoundException($"通道 {key} 不存在");
        return channel as T ?? throw new NotSupportedException($"通道 {key} 不支持 {typeof(T).Name}");
    }

    public Task<bool> ConnectChannelAsync(string key, CancellationToken ct = default)
    {
        var channel = GetChannel(key);
        return channel == null ? Task.FromResult(false) : channel.ConnectAsync(ct);
    }

    public Task<bool> SendAsync(string key, byte[] data, CancellationToken ct = default)
    {
        var channel = GetChannel(key);
        return channel is not { IsConnected: true } ? Task.FromResult(false) : channel.SendAsync(data, ct);
    }

    /// <summary>Removes the channel, disconnects and disposes it; false when no such key.</summary>
    public async Task<bool> UnregisterChannelAsync(string key, CancellationToken ct = default)
    {
        if (!_channels.TryRemove(key, out var channel))
        {
            return false;
        }

        try
        {
            await channel.DisconnectAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            channel.Dispose();
        }

        return true;
    }

    public void Dispose()
    {
        foreach (var key in _channels.Keys.ToList())
        {
            if (_channels.TryRemove(key, out var channel))
            {
                channel.Dispose();
            }
        }
    }
}
