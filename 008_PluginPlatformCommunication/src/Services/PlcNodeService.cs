/*
 * Serves PLC reads and writes by routing them to live channels held by PlcSessionManager, while
 * channel listings come from PlcChannelResolver and are copied into descriptors. Read and Write
 * first make sure the named channel is connected, connecting synchronously if needed. They then
 * dispatch on the item's DataType string and turn any failed OperateResult into an
 * InvalidOperationException that carries its message.
 */
using SDM.Communication.Plc;
using SDM.Flow.Abstractions;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Platform.Communication.Services;

/// <summary>
/// 统一 PLC 节点服务。通过会话管理器连接通道并执行实际的 PLC 读写操作。
/// </summary>
[Singleton<IPlcNodeService>]
internal sealed class PlcNodeService : IPlcNodeService
{
    private readonly PlcChannelResolver _channelResolver;
    private readonly PlcSessionManager _sessionManager;

    public PlcNodeService(PlcChannelResolver channelResolver, PlcSessionManager sessionManager)
    {
        _channelResolver = channelResolver;
        _sessionManager = sessionManager;
    }

    public IReadOnlyList<PlcChannelDescriptor> GetChannels()
        => _channelResolver.GetChannels()
            .Select(channel => new PlcChannelDescriptor
            {
                ChannelKey = channel.ChannelKey,
                Name = channel.Name,
                BrandKey = channel.BrandKey,
                ModelKey = channel.ModelKey,
                DriverKey = channel.DriverKey
            })
            .ToList();

    /// <summary>
    /// The token is checked once before delegating. The session manager call takes no token, so
    /// cancellation cannot stop a connect that has already started.
    /// </summary>
    public Task ConnectAsync(string channelName, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return _sessionManager.ConnectAsync(channelName);
    }

    public Task DisconnectAsync(string channelName, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return _sessionManager.DisconnectAsync(channelName);
    }

    public bool IsConnected(string channelName)
        => _sessionManager.IsConnected(channelName);

    public object? Read(string channelName, PlcReadItemDef item)
    {
        IPlcChannel channel = GetConnectedChannel(channelName);
        // DataType must match exactly one of "Bool", "Int" (16-bit), "DInt" (32-bit), "Real"
        // (float) or "String"; any other value throws. For strings, a Length below 1 is raised to
        // 1.
        return item.DataType switch
        {
            nameof(Models.PlcDataType.Bool)   => ReadResult(channel.ReadBool(item.Address)),
            "Int"                             => ReadResult(channel.ReadInt16(item.Address)),
            "DInt"                            => ReadResult(channel.ReadInt32(item.Address)),
            "Real"                            => ReadResult(channel.ReadFloat(item.Address)),
            nameof(Models.PlcDataType.String) => ReadResult(channel.ReadString(item.Address, (ushort)Math.Max(1, item.Length))),
            _ => throw new InvalidOperationException($"不支持的 PLC 数据类型: {item.DataType}")
        };
    }

    public void Write(string channelName, PlcWriteItemDef item, object? value)
    {
        IPlcChannel channel = GetConnectedChannel(channelName);
        // Values go through Convert, so null writes 0 for numeric types, and an out-of-range value
        // throws OverflowException before anything is sent. Null becomes an empty string for
        // String and false for Bool. An unknown type becomes a failed result and throws below.
        OperateResult result = item.DataType switch
        {
            nameof(Models.PlcDataType.Bool)   => channel.Write(item.Address, ToBool(value)),
            "Int"                             => channel.Write(item.Address, Convert.ToInt16(value)),
            "DInt"                            => channel.Write(item.Address, Convert.ToInt32(value)),
            "Real"                            => channel.Write(item.Address, Convert.ToSingle(value)),
            nameof(Models.PlcDataType.String) => channel.Write(item.Address, value?.ToString() ?? string.Empty),
            _ => new OperateResult($"不支持的 PLC 数据类型: {item.DataType}")
        };

        if (!result.IsSuccess)
            throw new InvalidOperationException(result.Message);
    }

    /// <summary>
    /// Blocks on ConnectAsync, which throws for an unknown channel or a failed connect.
    /// GetRequiredChannel then checks health again and throws if the session is still not usable.
    /// </summary>
    private IPlcChannel GetConnectedChannel(string channelName)
    {
        if (!_sessionManager.IsConnected(channelName))
            _sessionManager.ConnectAsync(channelName).GetAwaiter().GetResult();

        return _sessionManager.GetRequiredChannel(channelName);
    }

    private static T? ReadResult<T>(OperateResult<T> result)
    {
        if (!result.IsSuccess)
            throw new InvalidOperationException(result.Message);

        return result.Content;
    }

    private static bool ToBool(object? value)
    {
        if (value is bool typed)
            return typed;

        string text = value?.ToString() ?? string.Empty;
        if (bool.TryParse(text, out bool result))
            return result;

        // Falls back to a number: "1" or "-2.5" gives true, while "0", null or unparsable text
        // gives false. bool.TryParse above has already accepted "True" or "false" in any letter
        // case.
        return double.TryParse(text, out double number) && Math.Abs(number) > double.Epsilon;
    }
}
