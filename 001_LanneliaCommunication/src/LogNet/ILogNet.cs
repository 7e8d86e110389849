using System;

namespace LanneliaCommunication.LogNet
{
    /// <summary>
    /// 日志的接口<br />
    /// The log interface
    /// </summary>
    public interface ILogNet
    {
        /// <summary>
        /// 写入一条调试日志<br />
        /// Write a debug line
        /// </summary>
        void WriteDebug( string keyWord, string text );

        /// <summary>
        /// 写入一条异常日志<br />
        /// Write an exception
        /// </summary>
        void WriteException( string keyWord, Exception ex );
    }
}
