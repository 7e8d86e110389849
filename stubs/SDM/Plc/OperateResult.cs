// Stands in for the SDM communication SDK's operation result (SDM.Communication.Plc.OperateResult):
// success or a failure message, with the read value in the generic form.
namespace SDM.Communication.Plc;

public class OperateResult
{
    public OperateResult()
    {
    }

    /// <summary>A failed result with its message.</summary>
    public OperateResult(string message) => Message = message;

    public bool IsSuccess { get; set; }

    public string Message { get; set; } = string.Empty;

    public static OperateResult CreateSuccessResult() => new() { IsSuccess = true };

    public static OperateResult<T> CreateSuccessResult<T>(T value) => new() { IsSuccess = true, Content = value };

    /// <summary>A failed result of another type carrying the same message.</summary>
    public static OperateResult<T> CreateFailedResult<T>(OperateResult result) => new(result.Message);
}

public class OperateResult<T> : OperateResult
{
    public OperateResult()
    {
    }

    public OperateResult(string message)
        : base(message)
    {
    }

    public T? Content { get; set; }
}
