using System;

namespace LanneliaCommunication
{
    /// <summary>
    /// 操作的结果，包含是否成功，错误码及错误信息<br />
    /// The result of an operation: success flag, error code and message. A default one reports failure.
    /// </summary>
    public class OperateResult
    {
        /// <summary>
        /// 实例化一个默认的失败结果<br />
        /// Instantiate a default result, which reports failure
        /// </summary>
        public OperateResult( ) { }

        /// <summary>
        /// 使用错误信息实例化一个失败的结果，错误码为10000<br />
        /// A failed result with a message; the error code is 10000
        /// </summary>
        public OperateResult( string msg ) : this( 10000, msg ) { }

        /// <summary>
        /// 使用错误码及错误信息实例化一个失败的结果<br />
        /// A failed result with an error code and a message
        /// </summary>
        public OperateResult( int err, string msg )
        {
            ErrorCode = err;
            Message   = msg;
        }

        /// <summary>
        /// 是否成功<br />
        /// Whether the operation succeeded
        /// </summary>
        public bool IsSuccess { get; set; }

        /// <summary>
        /// 结果的描述信息<br />
        /// Text that describes the result
        /// </summary>
        public string Message { get; set; } = "Unknown Error";

        /// <summary>
        /// 错误码<br />
        /// Error code
        /// </summary>
        public int ErrorCode { get; set; } = 10000;

        /// <summary>
        /// 创建一个成功的结果<br />
        /// Create a successful result
        /// </summary>
        public static OperateResult CreateSuccessResult( ) => new OperateResult( 0, "Success" ) { IsSuccess = true };

        /// <summary>
        /// 创建一个带内容的成功的结果<br />
        /// Create a successful result carrying content
        /// </summary>
        public static OperateResult<T> CreateSuccessResult<T>( T value ) => new OperateResult<T>( 0, "Success" ) { IsSuccess = true, Content = value };

        /// <summary>
        /// 从另一个结果复制错误码及错误信息，创建一个失败的结果<br />
        /// Create a failed result that carries the error code and message of another result
        /// </summary>
        public static OperateResult<T> CreateFailedResult<T>( OperateResult result ) => new OperateResult<T>( result.ErrorCode, result.Message );

        /// <inheritdoc/>
        public override string ToString( ) => IsSuccess ? "Success" : $"ErrorCode:{ErrorCode} {Message}";
    }

    /// <summary>
    /// 带一个内容的操作结果<br />
    /// An operation result carrying one content value
    /// </summary>
    public class OperateResult<T> : OperateResult
    {
        /// <inheritdoc cref="OperateResult()"/>
        public OperateResult( ) : base( ) { }

        /// <inheritdoc cref="OperateResult(string)"/>
        public OperateResult( string msg ) : base( msg ) { }

        /// <inheritdoc cref="OperateResult(int, string)"/>
        public OperateResult( int err, string msg ) : base( err, msg ) { }

        /// <summary>
        /// 结果的内容<br />
        /// The content of the result
        /// </summary>
        public T Content { get; set; }
    }
}
