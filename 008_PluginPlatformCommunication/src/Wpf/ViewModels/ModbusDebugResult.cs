namespace Plugin.Platform.Communication.Wpf.ViewModels;

/// <summary>
/// Modbus 调试操作的内部结果。
/// </summary>
internal class ModbusDebugResult
{
    /// <summary>是否成功。</summary>
    public bool IsSuccess { get; init; }

    /// <summary>错误或提示消息。</summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>创建成功结果。</summary>
    public static ModbusDebugResult Success()
        => new() { IsSuccess = true };

    /// <summary>创建成功结果。</summary>
    public static ModbusDebugResult<T> Success<T>(T content)
        => new() { IsSuccess = true, Content = content };

    /// <summary>创建失败结果。</summary>
    public static ModbusDebugResult<T> Failure<T>(string message)
        => new() { IsSuccess = false, Message = message };

    /// <summary>创建失败结果。</summary>
    public static ModbusDebugResult Failure(string message)
        => new() { IsSuccess = false, Message = message };
}

/// <summary>带泛型返回值的内部结果。</summary>
internal sealed class ModbusDebugResult<T> : ModbusDebugResult
{
    /// <summary>返回内容。</summary>
    public T? Content { get; init; }
}
