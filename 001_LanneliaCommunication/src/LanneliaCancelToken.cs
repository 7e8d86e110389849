namespace LanneliaCommunication
{
    /// <summary>
    /// 取消操作的令牌，设置 IsCancelled 后传输在下一个数据块后停止<br />
    /// Cancel token of a transfer: once IsCancelled is set, the transfer stops after its next block
    /// </summary>
    public class LanneliaCancelToken
    {
        /// <summary>
        /// 是否已经取消<br />
        /// Whether the operation is cancelled
        /// </summary>
        public bool IsCancelled { get; set; }
    }
}
