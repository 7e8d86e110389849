/*
 * Groups the state of one FTP operation over a TCP pipe: a completion flag, the parsed file list,
 * error text, a two-value progress callback and a cancel token.
 */
using System;
using System.Collections.Generic;
using LanneliaCommunication.Core;
using LanneliaCommunication.Core.Pipe;

namespace LanneliaCommunication.Enthernet.Ftp
{
    internal class FtpFileResult
    {
        public PipeTcpNet PipeTcpNet { get; set; }

        public bool IsCompleted { get; set; } = false;

        public List<FtpFileItem> Files { get; set; }

        public string ErrorMessage { get; set; }

        public Action<long, long> ProcessReport { get; set; }

        public LanneliaCancelToken CancelToken { get; set; }
    }
}
