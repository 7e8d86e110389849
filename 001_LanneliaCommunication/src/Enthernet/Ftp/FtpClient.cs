/*
 * Implements an FTP client over TCP that logs in, lists, downloads, uploads, deletes, creates and
 * renames entries on a server. Each public operation opens its own control connection through
 * CreatePipe, which logs in and switches to binary type. It then sends commands through
 * SendCommandAndCheckAuth, which closes the control pipe on a 4xx or 5xx reply. Listings and
 * transfers ask for a passive-mode data connection, open it, and give it to a thread-pool worker
 * through a shared FtpFileResult; the caller polls IsCompleted, reads the final control reply and
 * sends QUIT. The serverInfo and pasvUseIp fields are set during login and decide the listing
 * command, when the worker starts and which host the data pipe connects to.
 */
using LanneliaCommunication.Core;
using LanneliaCommunication.Core.IMessage;
using LanneliaCommunication.Core.Net;
using LanneliaCommunication.Core.Pipe;
using LanneliaCommunication.Reflection;
using Newtonsoft.Json.Linq;
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Collections.Generic;
using System.IO;

namespace LanneliaCommunication.Enthernet.Ftp
{
    /// <summary>
    /// Ftp客户端类，实现了基础的访问操作，支持主动及被动模式，详细的使用参照示例<br />
    /// The FTP client class implements basic access operations, supports active and passive mode, 
    /// and refers to the sample for detailed usage.
    /// </summary>
    /// <example>
    /// 250 /
    /// 150 
    /// 230
    /// 230
    /// 550
    /// 215
    /// 125 
    /// 150 
    /// 115
    /// 200
    /// 215
    /// 502 Command PASV not implemented for that parameter.
    /// 200 OPTS MLST type;
    /// 250 Successfully changed.
    /// 200 Command okay. Type set to I.
    /// 227 
    /// 220-FileZilla Server
    /// 220 Please visit http://sourceforge.net/projects/filezilla/
    /// 426 
    /// 215 
    /// 200 Type set to I
    /// 200 Type set to A
    /// 200 PORT command successful
    /// 226 
    /// 220-FileZilla Server 0.9.60 beta
    /// 220 Please visit http://sourceforge.net/projects/filezilla/
    /// 331 Password required
    /// 230 Logged on
    /// 151 Opening data channel for file download from server of "/100M.RAR".
    /// 451 Server had a non transient (local) error when attempting to open the data channel. This is most likely caused by an unavailable or invalid hostname in FTP PASV/EPSV responses or the passive mode is blocked.
    /// </example>
    public class FtpClient : TcpNetCommunication
    {
        #region Constructor 

        /// <inheritdoc/>
        public FtpClient( )
        {
            // With this flag off, GetLogTextFromBinary logs each FTP line as UTF-8 text with CR LF
            // shown escaped, instead of as hex bytes.
            LogMsgFormatBinary = false;
        }

        #endregion

        #region Override

        /// <inheritdoc/>
        protected override INetMessage GetNewNetMessage() => new SpecifiedCharacterMessage(0x0D, 0x0A);

        /// <inheritdoc cref="IPChannelNetDialogBase.InitializationOnConnect"/>
        protected override OperateResult InitializationOnConnect()
        {
            // The base class's own pipe is logged in here only to prove that the server accepts
            // the connection and credentials; a failed login result is returned unchanged.
            OperateResult<PipeTcpNet> connect = this.InitializeFtpClient( CommunicationPipe );
            if (!connect.IsSuccess) return connect;

            // After a successful login the session ends at once with QUIT and the pipe is closed.
            // The public operations never use this pipe; each builds a new one through CreatePipe.
            return this.CloseFtpClient( CommunicationPipe );
        }

        /// <inheritdoc/>
        protected override OperateResult ExtraOnDisconnect()
        {
            // Reuses CloseFtpClient, so disconnecting sends QUIT and reads one reply on the base
            // pipe before closing it.
            return CloseFtpClient( CommunicationPipe );
        }

        /// <inheritdoc/>
        protected override string GetLogTextFromBinary(PipeSession session, byte[] content) => LogMsgFormatBinary ? content.ToHexString(' ') : Encoding.UTF8.GetString( content ).Replace("\r\n", "\\r\\n");

        #endregion

        #region Private Member

        /// <summary>
        /// Callers pass bare commands and CR LF is added when missing, so "CWD /a" goes out as "CWD
        /// /a\r\n". The bytes that are sent are never changed by the logging step.
        /// </summary>
        private OperateResult SendHelper( CommunicationPipe pipe, string send )
        {
            if (!send.EndsWith( "\r\n" )) send += "\r\n";

            byte[] buffer = Encoding.UTF8.GetBytes( send );
            // Any command starting with "PASS " is logged as a fixed masked line, so the password
            // text does not reach the log; the check is case-sensitive.
            LogSendMessage( send.StartsWith( "PASS " ) ? Encoding.UTF8.GetBytes( "PASS ******\r\n" ) : buffer );
            return pipe.Send( buffer );
        }

        /// <summary>
        /// Each call reads one message framed by a new SpecifiedCharacterMessage built on 0x0D
        /// 0x0A, the CR LF pair. InitializeFtpClient relies on this when it keeps reading while
        /// replies start with 220. Only successful reads are logged.
        /// </summary>
        private OperateResult<byte[]> ReceiveHelper( CommunicationPipe pipe )
        {
            OperateResult<byte[]> received = pipe.ReceiveMessage( GetNewNetMessage(), null, true, null, null );
            if (received.IsSuccess) LogRevcMessage( received.Content );
            return received;
        }

        /// <summary>
        /// 初始化Ftp的链接状态
        /// </summary>
        /// <param name="pipe"></param>
        /// <returns></returns>
        private OperateResult<PipeTcpNet> InitializeFtpClient( CommunicationPipe pipe )
        {
            // 获取来自服务器的响应，这个响应有可能是多个
            OperateResult<byte[]> responseBack = ReceiveHelper( pipe );
            // A failed first read ends initialization without closing the pipe; CreatePipe closes
            // it on this path.
            if (!responseBack.IsSuccess) return OperateResult.CreateFailedResult<PipeTcpNet>( responseBack );

            // The banner is decoded as UTF-8 before the prefix checks below; only this first line
            // is tested.
            string welcome = Encoding.UTF8.GetString( responseBack.Content );
            // Only the first banner line is examined here. serverInfo 1 switches ListHelper to PWD
            // plus MLSD, and starts the transfer worker before the transfer command is sent.
            if (welcome.StartsWith("220-FileZilla Server", StringComparison.OrdinalIgnoreCase)) serverInfo = 1;
            // A banner with this library's own server name sets pasvUseIp. PipeConnectServer then
            // connects the data pipe to the configured IpAddress instead of the host given in the
            // PASV reply.
            if (welcome.StartsWith("220 LanneliaCommunication FTP", StringComparison.OrdinalIgnoreCase)) pasvUseIp = true;

            // 设置utf8的格式
            OperateResult optsResult = SendHelper( pipe, "OPTS UTF8 ON" );
            // OPTS UTF8 ON is sent before the rest of a multi-line banner has been read. Its reply
            // is consumed by the loop below.
            if (!optsResult.IsSuccess) return OperateResult.CreateFailedResult<PipeTcpNet>( optsResult );

            // Drains any further 220 lines. The first reply that does not start with 220 is taken
            // as the answer to OPTS and dropped. For example, with the lines "220-a", "220 b" and
            // "200 ok", the first was read above, and this loop reads "220 b" and then stops on
            // "200 ok".
            while (true)
            {
                OperateResult<byte[]> receiveResult = ReceiveHelper( pipe );
                if (!receiveResult.IsSuccess) return OperateResult.CreateFailedResult<PipeTcpNet>( receiveResult );

                string retString = Encoding.UTF8.GetString( receiveResult.Content );
                if (!retString.StartsWith( "220" )) break;
            }

            // 身份验证
            OperateResult sendResult = SendHelper( pipe, "USER " + (string.IsNullOrEmpty( Username ) ? "anonymous" : Username) );
            if (!sendResult.IsSuccess) return OperateResult.CreateFailedResult<PipeTcpNet>( sendResult );

            // The USER reply is read to keep replies in step with commands, but its code is not
            // inspected; only the PASS reply decides whether login succeeded.
            OperateResult<byte[]> authenticationPackage = ReceiveHelper( pipe );
            if (!authenticationPackage.IsSuccess) return OperateResult.CreateFailedResult<PipeTcpNet>( authenticationPackage );

            // 校验密码
            sendResult = SendHelper( pipe, "PASS " + (string.IsNullOrEmpty( Password ) ? "welteno@example.com" : Password) );
            if (!sendResult.IsSuccess) return OperateResult.CreateFailedResult<PipeTcpNet>( sendResult );

            OperateResult<byte[]> passwordCheck = ReceiveHelper( pipe );
            if (!passwordCheck.IsSuccess) return OperateResult.CreateFailedResult<PipeTcpNet>( passwordCheck );

            string passwordCheckString = Encoding.UTF8.GetString( passwordCheck.Content );
            // Only a reply starting with 230 counts as logged in. A reply such as "530 Login
            // incorrect." closes the pipe and returns 530 as the error code, with the whole reply
            // as the message.
            if (!passwordCheckString.StartsWith( "230" ))
            {
                // 身份验证失败
                pipe.CloseCommunication( );
                return new OperateResult<PipeTcpNet>( int.Parse( passwordCheckString.Substring( 0, 3 ) ), passwordCheckString );
            }

            // 然后进行连接系统命令
            sendResult = SendHelper( pipe, "SYST" );
            if (!sendResult.IsSuccess) return OperateResult.CreateFailedResult<PipeTcpNet>( sendResult );
            OperateResult<byte[]> systemType = ReceiveHelper( pipe );
            if (!systemType.IsSuccess) return OperateResult.CreateFailedResult<PipeTcpNet>( systemType );

            // Trimming removes the trailing CR LF. For "215 UNIX Type: L8", SystemType becomes
            // "UNIX Type: L8", and a reply without the "215 " prefix leaves SystemType unchanged.
            string systemTypeString = Encoding.UTF8.GetString( systemType.Content ).Trim( );
            if (systemTypeString.StartsWith( "215 " )) SystemType = systemTypeString.Substring( 4 );
            // A SYST reply that mentions the same server name, in any letter case, also sets
            // serverInfo to 1. This covers servers whose banner did not start with the prefix
            // tested above.
            if (Regex.IsMatch( systemTypeString, "FileZilla", RegexOptions.IgnoreCase )) serverInfo = 1;

            // 切换到二进制模式
            sendResult = SendHelper( pipe, "TYPE I" );
            if (!sendResult.IsSuccess) return OperateResult.CreateFailedResult<PipeTcpNet>( sendResult );
            OperateResult<byte[]> typeResponse = ReceiveHelper( pipe );
            if (!typeResponse.IsSuccess) return OperateResult.CreateFailedResult<PipeTcpNet>( typeResponse );

            // Returns the same pipe. The as-cast yields null content for a pipe that is not a
            // PipeTcpNet, and InitializationOnConnect discards the content in any case.
            return OperateResult.CreateSuccessResult(pipe as PipeTcpNet);
        }

        /// <summary>
        /// 关闭本次的FTP的客户端操作
        /// </summary>
        /// <param name="pipe"></param>
        /// <returns></returns>
        private OperateResult CloseFtpClient( CommunicationPipe pipe )
        {
            // Sends QUIT, reads one reply and closes the pipe.
            OperateResult sendResult = SendHelper( pipe, "QUIT" );
            if (!sendResult.IsSuccess) return sendResult;

            OperateResult<byte[]> receiveResult = ReceiveHelper( pipe );
            // The pipe is closed whether or not the QUIT reply arrived; a failed read is still
            // returned after the close.
            pipe.CloseCommunication( );
            if (!receiveResult.IsSuccess) return receiveResult;

            return OperateResult.CreateSuccessResult( );
        }

        /// <summary>
        /// 创建管道
        /// </summary>
        /// <returns></returns>
        private OperateResult<PipeTcpNet> CreatePipe( )
        {
            // Builds a new control connection to IpAddress and Port with this client's connect and
            // receive timeouts. It is separate from the base class's pipe, so operations do not
            // share session state.
            PipeTcpNet pipeTcpNet = new PipeTcpNet( IpAddress, Port )
            {
                ConnectTimeOut = ConnectTimeOut,
                ReceiveTimeOut = ReceiveTimeOut
            };
            OperateResult connectStatus = pipeTcpNet.OpenCommunication( );
            if (!connectStatus.IsSuccess)
            {
                // Closed on a failed open so that no half-open socket is left behind.
                pipeTcpNet.CloseCommunication( );
                return OperateResult.CreateFailedResult<PipeTcpNet>( connectStatus );
            }

            // Logs in on the new pipe and closes it on any failure. Callers therefore receive
            // either a logged-in pipe or an error, never an open pipe that is not logged in.
            OperateResult<PipeTcpNet> connect = this.InitializeFtpClient( pipeTcpNet );
            if (!connect.IsSuccess)
            {
                pipeTcpNet.CloseCommunication( );
                return OperateResult.CreateFailedResult<PipeTcpNet>( connect );
            }

            return connect;
        }

        /// <summary>
        /// 进入被动模式，让客户端主动连接服务器
        /// </summary>
        /// <param name="pipe"></param>
        /// <returns></returns>
        private OperateResult<PipeTcpNet> PasvCommand( CommunicationPipe pipe )
        {
            // PASV asks the server to listen for one data connection; the reply carries the host
            // and port as six comma-separated numbers h1,h2,h3,h4,p1,p2.
            OperateResult sendResult = SendHelper( pipe, "PASV" );
            if (!sendResult.IsSuccess) return OperateResult.CreateFailedResult<PipeTcpNet>( sendResult );

            OperateResult<byte[]> descResult = ReceiveHelper( pipe );
            if (!descResult.IsSuccess) return OperateResult.CreateFailedResult<PipeTcpNet>( descResult );

            string pasvInfo = Encoding.UTF8.GetString( descResult.Content );
            // 227 Entering Passive Mode (192,168,1,7,213,181).
            // 227 已进入被动模式 (203,0,113,22,19,138)
            int left = pasvInfo.IndexOf( '(' );
            // Only the first '(' and the first ')' are used. A reply without them, such as "502
            // Command not implemented", fails with the whole reply text.
            int right = pasvInfo.IndexOf( ')' );
            if (!(left >= 0 && right >= 0 && right > left)) return new OperateResult<PipeTcpNet>( "Pasv Format Error: " + pasvInfo );

            // The text between the brackets must split into exactly six parts; any other count is
            // a format error.
            string[] datas = pasvInfo.Substring( left + 1, right - left - 1 ).Split( ',' );
            if (datas.Length != 6) return new OperateResult<PipeTcpNet>( "Pasv Format Error: " + pasvInfo );

            // The first four parts are joined with dots to form the dotted host address.
            string ipAddress = string.Join( ".", datas, 0, 4 );
            // The port is p1*256+p2. For the parts 213 and 181 this is 213*256+181 = 54528+181 =
            // 54709.
            int port = int.Parse( datas[4] ) * 256 + int.Parse( datas[5] );

            // The data pipe is returned unopened, with a fixed 5000 ms connect timeout.
            // PipeConnectServer opens it before the transfer command is sent.
            return OperateResult.CreateSuccessResult( new PipeTcpNet( ipAddress, port ) { ConnectTimeOut = 5000 } );
        }


        /// <summary>
        /// Sends one command and returns the reply text; 4xx and 5xx replies become failures and
        /// close the pipe through CheckResultContent. CR or LF in the command is refused before
        /// sending, because SendHelper only appends a terminator and an embedded line break would
        /// place a second command on the control stream.
        /// </summary>
        private OperateResult<string> SendCommandAndCheckAuth( PipeTcpNet pipe, string command )
        {
            if (command != null && command.IndexOfAny( new char[] { '\r', '\n' } ) >= 0) return new OperateResult<string>( "Command can not contain line break characters." );

            OperateResult sendResult = SendHelper( pipe, command );
            if (!sendResult.IsSuccess) return OperateResult.CreateFailedResult<string>( sendResult );

            OperateResult<byte[]> receiveResult = ReceiveHelper( pipe );
            if (!receiveResult.IsSuccess) return OperateResult.CreateFailedResult<string>( receiveResult );

            // Only the single reply line read here is classified, as UTF-8 text.
            return CheckResultContent( Encoding.UTF8.GetString( receiveResult.Content ), pipe );
        }

        /// <summary>
        /// Classifies a reply by its first character. Replies starting with 4 or 5 fail, and
        /// everything else, such as 1xx, 2xx or 3xx, succeeds with the text as content. With a null
        /// pipe, as used for the final transfer replies, nothing is closed.
        /// </summary>
        private OperateResult<string> CheckResultContent( string content, PipeTcpNet pipe )
        {
            // Replies starting with '4' or '5', such as 425, 451 or 550, count as failures, and
            // they also close the control pipe.
            if (content.StartsWith( "5" ) || content.StartsWith( "4" ))
            {
                pipe?.CloseCommunication( );
                // "550 File not found" gives error code 550 with the full text as the message.
                // When the first three characters are not a number, the failure carries only the
                // text.
                if (int.TryParse( content.Substring( 0, 3 ), out int errorCode ))
                {
                    return new OperateResult<string>( errorCode, content );
                }
                else
                {
                    return new OperateResult<string>( content );
                }
            }
            else
            {
                return OperateResult.CreateSuccessResult( content );
            }
        }

        #endregion

        #region Public Method

        /// <summary>
        /// [自校] 获取指定目录的文件列表信息<br />
        /// [Customized] Get a list of files in the specified directory
        /// </summary>
        /// <param name="parent">父类目录</param>
        /// <returns>所有目录及文件列表</returns>
        public OperateResult<FtpFileItem[]> ListFiles( string parent = "/" )
        {
            // The path is always made absolute, so "pub" becomes "/pub" before the CWD in
            // ListHelper.
            if (!parent.StartsWith( "/" )) parent = "/" + parent;

            OperateResult<PipeTcpNet> pipeResult = CreatePipe( );
            if (!pipeResult.IsSuccess) return OperateResult.CreateFailedResult<FtpFileItem[]>( pipeResult );

            PipeTcpNet pipeTcpNet = pipeResult.Content;
            // On success the session ends with QUIT. On failure the pipe is only closed, since a
            // 4xx or 5xx reply may already have closed it in CheckResultContent.
            OperateResult<FtpFileItem[]> result = ListHelper( pipeTcpNet, parent );
            if (result.IsSuccess) CloseFtpClient( pipeTcpNet );
            else pipeTcpNet.CloseCommunication( );
            return result;
        }

        /// <summary>
        /// 使用管道连接服务器，根据PasvUseIp的标记决定是否使用IP地址
        /// </summary>
        /// <param name="result">结果信息</param>
        /// <returns></returns>
        private bool PipeConnectServer( FtpFileResult result )
        {
            // The worker reads this same pipe through the shared result, so the pipe is opened
            // here on the caller's thread before any worker is queued.
            PipeTcpNet dataPipe = result.PipeTcpNet;
            // Only the host is replaced; the port from the PASV reply is kept.
            if (pasvUseIp) dataPipe.IpAddress = IpAddress;

            // The connect attempt uses the 5000 ms timeout set by PasvCommand, not the client's
            // ConnectTimeOut.
            OperateResult connectResult = dataPipe.OpenCommunication( );
            if (!connectResult.IsSuccess)
            {
                dataPipe.CloseCommunication( );
                // ErrorMessage carries the reason back to the caller, which sends no transfer
                // command then.
                result.ErrorMessage = $"{dataPipe} connect failed: " + connectResult.Message;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Lists one directory on a control pipe that is already logged in. The steps are CWD, an
        /// optional PWD, PASV, opening the data pipe, LIST -l or MLSD, reading the completion
        /// reply, waiting for the worker and checking the reply. DeleteDirectoryHelper calls it
        /// repeatedly on the same pipe, which leaves the server's working directory at the last
        /// path listed.
        /// </summary>
        private OperateResult<FtpFileItem[]> ListHelper( PipeTcpNet pipeTcpNet, string path )
        {
            // A rejected CWD, for example for a missing directory, ends the listing, and
            // CheckResultContent has already closed the control pipe.
            OperateResult sendResult = SendCommandAndCheckAuth( pipeTcpNet, "CWD " + path );
            if (!sendResult.IsSuccess) return OperateResult.CreateFailedResult<FtpFileItem[]>( sendResult );

            // The PWD reply text is not used; only its success matters before the passive data
            // connection is requested.
            if (serverInfo == 1)
            {
                OperateResult pwdResult = SendCommandAndCheckAuth( pipeTcpNet, "PWD" );
                if (!pwdResult.IsSuccess) return OperateResult.CreateFailedResult<FtpFileItem[]>( pwdResult );
            }

            // Each listing sends its own PASV, so every listing gets a new data connection.
            OperateResult<PipeTcpNet> pasvResult = PasvCommand( pipeTcpNet );
            if (!pasvResult.IsSuccess) return OperateResult.CreateFailedResult<FtpFileItem[]>( pasvResult );
            PipeTcpNet dataPipe = pasvResult.Content;

            FtpFileResult result = new FtpFileResult();
            result.PipeTcpNet = dataPipe;
            // The data connection is opened before LIST or MLSD is sent, because some servers
            // accept it before they send the preliminary reply. For FileZilla servers the worker
            // that reads it is queued now, for other servers after the preliminary reply.
            if (!PipeConnectServer( result )) return new OperateResult<FtpFileItem[]>( result.ErrorMessage );
            if (serverInfo == 1) ThreadPool.QueueUserWorkItem( ThreadPool_ListFiles, result );

            // serverInfo 0 sends "LIST -l" and serverInfo 1 sends "MLSD". The lines returned
            // differ in format, and each one is handed to the FtpFileItem constructor in the
            // worker.
            OperateResult<string> listResult = SendCommandAndCheckAuth( pipeTcpNet, this.serverInfo == 0 ? "LIST -l" : "MLSD" );
            if (!listResult.IsSuccess)
            {
                // Closing the data pipe makes a worker that is already queued fail its read and
                // end.
                dataPipe.CloseCommunication( );
                return OperateResult.CreateFailedResult<FtpFileItem[]>( listResult );
            }

            // For other servers the data connection is read only after they have answered the
            // listing command. Keep this order in step with the FileZilla branch above.
            if (serverInfo == 0) ThreadPool.QueueUserWorkItem( ThreadPool_ListFiles, result );

            // This reads the reply that closes the transfer (typically 226) on the control
            // connection before waiting for the worker. Its content is checked after the worker.
            OperateResult<byte[]> okResult = ReceiveHelper( pipeTcpNet );
            if (!okResult.IsSuccess)
            {
                dataPipe.CloseCommunication( );
                return OperateResult.CreateFailedResult<FtpFileItem[]>( okResult );
            }

            // The loop has no limit of its own. It ends only when the worker sets IsCompleted,
            // which it does after a failed read, an empty line or a line that fails to parse.
            while (true)
            {
                // Polls every 20 ms. The worker sets IsCompleted on each of its exits.
                LanneliaHelper.ThreadSleep( 20 );
                if (result.IsCompleted)
                {
                    break;
                }
            }

            // An error from the worker, such as a line it could not parse, takes precedence over
            // the completion reply.
            if (!string.IsNullOrEmpty( result.ErrorMessage )) return new OperateResult<FtpFileItem[]>( result.ErrorMessage );
            // The completion reply is checked with a null pipe, so a 4xx or 5xx reply here fails
            // without closing the control pipe; ListFiles then closes it.
            OperateResult<string> okCheck = CheckResultContent( Encoding.UTF8.GetString( okResult.Content ), null );
            if (!okCheck.IsSuccess) return OperateResult.CreateFailedResult<FtpFileItem[]>( okCheck );
            // The worker created Files before its first read, so an empty listing gives an empty
            // array.
            return OperateResult.CreateSuccessResult( result.Files.ToArray( ) );
        }

        /// <summary>
        /// Reads the data connection line by line into result.Files. A failed read records no
        /// ErrorMessage, so the listing ends with the lines read so far; this is the only
        /// end-of-data check apart from an empty line. Every exit closes the data pipe and sets
        /// IsCompleted, which releases the caller's polling loop.
        /// </summary>
        private void ThreadPool_ListFiles( object obj )
        {
            if (obj is FtpFileResult result)
            {
                PipeTcpNet dataPipe = result.PipeTcpNet;

                // A new list is created for each call, so items from an earlier listing never
                // carry over.
                result.Files = new List<FtpFileItem>( );
                while (true)
                {
                    OperateResult<byte[]> receiveData = dataPipe.ReceiveMessage( new SpecifiedCharacterMessage( 0x0D, 0x0A ), null, true, null, null );
                    if (!receiveData.IsSuccess)
                    {
                        result.IsCompleted = true;
                        dataPipe.CloseCommunication( );
                        break;
                    }

                    // Trimming removes CR LF and surrounding spaces, so a line of only whitespace
                    // ends the listing.
                    string fileInfo = Encoding.UTF8.GetString( receiveData.Content ).Trim( );
                    if (string.IsNullOrEmpty( fileInfo ))
                    {
                        result.IsCompleted = true;
                        dataPipe.CloseCommunication( );
                        break;
                    }

                    try
                    {
                        // One FtpFileItem is made per line. A constructor exception stops the
                        // listing, and the failing line is recorded in ErrorMessage after the
                        // reason.
                        result.Files.Add( new FtpFileItem( fileInfo ) );
                    }
                    catch (Exception ex)
                    {
                        result.IsCompleted = true;
                        dataPipe.CloseCommunication( );
                        result.ErrorMessage = "Parse line failed: " + ex.Message + "\r\nSource Line: " + fileInfo;
                        break;
                    }
                }
            }
        }


        /// <summary>
        /// [自校] 从FTP上下载文件，需要指定服务器上的文件名，本地的文件名<br />
        /// Download the file from FTP, you need to specify the file name on the server, local file name
        /// </summary>
        /// <param name="remoteFile">服务器的文件名</param>
        /// <param name="localFile">本地的文件路径</param>
        /// <param name="processReport">进度报告，传入文件长度，当前长度</param>
        /// <param name="cancelToken">取消的辞令</param>
        /// <returns>是否成功</returns>
        public OperateResult DownloadFile( string remoteFile, string localFile, Action<long,long> processReport = null, LanneliaCancelToken cancelToken = null )
        {
            // The remote path is made absolute for both SIZE and RETR, so "a.bin" becomes
            // "/a.bin".
            if (!remoteFile.StartsWith( "/" )) remoteFile = "/" + remoteFile;

            OperateResult<PipeTcpNet> pipeResult = CreatePipe( );
            if (!pipeResult.IsSuccess) return OperateResult.CreateFailedResult<string>( pipeResult );
            PipeTcpNet pipeTcpNet = pipeResult.Content;

            // The SIZE reply gives the byte count that the worker uses to decide when the download
            // is complete; a 4xx or 5xx reply, for example for a missing file, ends the call here.
            OperateResult<string> fileInfoResult = SendCommandAndCheckAuth( pipeTcpNet, "SIZE " + remoteFile );
            if (!fileInfoResult.IsSuccess) return OperateResult.CreateFailedResult<string>( fileInfoResult );

            // For the reply "213 1048576", Split(' ')[1] is "1048576", which is parsed as a long.
            long fileSize = long.Parse( fileInfoResult.Content.Split( ' ' )[1].Trim( ) );

            // 被动模式
            OperateResult<PipeTcpNet> pasvResult = PasvCommand( pipeTcpNet );
            if (!pasvResult.IsSuccess) return OperateResult.CreateFailedResult<FtpFileItem[]>( pasvResult );
            PipeTcpNet dataPipe = pasvResult.Content;

            // Files[0] carries the local path in Name and the expected length in Size; the
            // download worker reads both from here.
            FtpFileResult result = new FtpFileResult { 
                PipeTcpNet = dataPipe,
                Files = new List<FtpFileItem>( ) {
                    new FtpFileItem( ) { Name = localFile, Size = fileSize, }
                }
            };
            result.ProcessReport = processReport;
            result.CancelToken   = cancelToken;

            // The data connection is opened before RETR, because some servers accept it before
            // they send the preliminary reply.
            if (!PipeConnectServer( result )) { CloseFtpClient( pipeTcpNet ); return new OperateResult( result.ErrorMessage ); }
            // Uses the same order as ListHelper: with serverInfo 1 the reader starts before RETR,
            // and otherwise it starts after the RETR reply.
            if (serverInfo == 1) ThreadPool.QueueUserWorkItem( ThreadPool_DownloadFile, result );

            // 发送指令
            OperateResult<string> retrResult = SendCommandAndCheckAuth( pipeTcpNet, "RETR " + remoteFile );
            // A rejected RETR has already closed the control pipe. Closing the data pipe also ends
            // a reader that started early.
            if (!retrResult.IsSuccess)
            {
                dataPipe.CloseCommunication( );
                return OperateResult.CreateFailedResult<string>( retrResult );
            }

            if (!(serverInfo == 1)) ThreadPool.QueueUserWorkItem( ThreadPool_DownloadFile, result );

            // Waits with no limit until the worker finishes. On its failure paths the worker sets
            // IsCompleted before ErrorMessage, so the second 20 ms pause gives it time to store
            // the message before it is read.
            while (true)
            {
                LanneliaHelper.ThreadSleep( 20 );
                if (result.IsCompleted)
                {
                    LanneliaHelper.ThreadSleep( 20 );
                    break;
                }
            }

            // After a worker error, QUIT is still attempted on the control pipe, and the worker's
            // message becomes the result.
            if (!string.IsNullOrEmpty( result.ErrorMessage ))
            {
                dataPipe.CloseCommunication( );
                CloseFtpClient( pipeTcpNet );
                return new OperateResult<FtpFileItem[]>( result.ErrorMessage );
            }

            // The final transfer reply is read only after the data pipe has been closed by the
            // worker.
            OperateResult<byte[]> okResult = ReceiveHelper( pipeTcpNet );
            if (!okResult.IsSuccess)
            {
                dataPipe.CloseCommunication( );
                return OperateResult.CreateFailedResult<string>( okResult );
            }

            // QUIT is sent before the final reply is classified. A 4xx or 5xx reply then becomes
            // the result, checked with a null pipe because the control pipe is already closed.
            CloseFtpClient( pipeTcpNet );
            return CheckResultContent( Encoding.UTF8.GetString( okResult.Content ), null );
        }

        /// <summary>
        /// Streams the data connection into the local file in 4096-byte pieces, and FileMode.Create
        /// replaces any existing file. The loop stops when Size bytes have arrived, when a receive
        /// returns 0, on an error or on cancellation. Each stop sets IsCompleted and closes the
        /// data pipe, and the using block closes the file on every path.
        /// </summary>
        private void ThreadPool_DownloadFile( object obj )
        {
            if (obj is FtpFileResult result)
            {
                PipeTcpNet dataPipe = result.PipeTcpNet;

                long alreadyLength = 0;
                byte[] receiveBytes = new byte[4096];
                try
                {
                    using (FileStream fs = new FileStream( result.Files[0].Name, FileMode.Create, FileAccess.Write ))
                    {
                        while (true)
                        {
                            // The request never goes past the remaining byte count. For a Size of
                            // 10000 the reads ask for 4096, 4096 and then 1808 bytes.
                            int readCount = (int)Math.Min( receiveBytes.Length, result.Files[0].Size - alreadyLength );
                            OperateResult<int> receive = dataPipe.Receive( receiveBytes, 0, readCount, 60000, null );
                            if (!receive.IsSuccess)
                            {
                                result.IsCompleted = true;
                                dataPipe.CloseCommunication( );
                                result.ErrorMessage = $"Receive file[{result.Files[0].Size}] failed: " + receive.Message;
                                break;
                            }

                            // A zero-byte receive is treated as the end of data and finishes
                            // without an error, even when fewer than Size bytes have arrived.
                            if (receive.Content == 0)
                            {
                                fs.Flush( );
                                result.IsCompleted = true;
                                dataPipe.CloseCommunication( );
                                break;
                            }

                            fs.Write( receiveBytes, 0, receive.Content );
                            alreadyLength += receive.Content;

                            // 检查是否需要取消下载
                            if (result.CancelToken != null)
                            {
                                // Cancellation is checked only after a piece has been written, so
                                // a cancelled download leaves a partial file on disk.
                                if (result.CancelToken.IsCancelled)
                                {
                                    result.IsCompleted = true;
                                    dataPipe.CloseCommunication( );
                                    result.ErrorMessage = "User Cancelled";
                                    break;
                                }
                            }

                            // Reports the bytes received so far and the total from SIZE after each
                            // piece is written.
                            result.ProcessReport?.Invoke( alreadyLength, result.Files[0].Size );

                            // Stops as soon as the expected length is reached, without waiting for
                            // the server to close the data connection.
                            if (alreadyLength >= result.Files[0].Size)
                            {
                                fs.Flush( );
                                result.IsCompleted = true;
                                dataPipe.CloseCommunication( );
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures to open or write the local file end the transfer with the
                    // exception's message.
                    result.IsCompleted = true;
                    dataPipe.CloseCommunication( );
                    result.ErrorMessage = ex.Message;
                }
            }
        }


        /// <summary>
        /// [自校] 将本地的文件上传到FTP上，需要指定本地的文件名，服务器上的文件名<br />
        /// Upload the local file to FTP, you need to specify the local file name, the file name on the server
        /// </summary>
        /// <param name="localFile">本地的文件路径</param>
        /// <param name="remoteFile">服务器的文件名</param>
        /// <param name="processReport">进度报告，传入文件长度，当前长度</param>
        /// <param name="cancelToken">取消的辞令</param>
        /// <returns>是否成功</returns>
        public OperateResult UploadFile( string localFile, string remoteFile, Action<long,long> processReport = null, LanneliaCancelToken cancelToken = null )
        {
            if (!remoteFile.StartsWith( "/" )) remoteFile = "/" + remoteFile;

            OperateResult<PipeTcpNet> pipeResult = CreatePipe( );
            if (!pipeResult.IsSuccess) return OperateResult.CreateFailedResult<string>( pipeResult );
            PipeTcpNet pipeTcpNet = pipeResult.Content;

            // Splits the remote path into a directory and a file name. For example,
            // "/dir/sub/a.txt" becomes CWD "/dir/sub" followed by STOR "a.txt", and "/a.txt"
            // becomes CWD "/" followed by STOR "a.txt".
            string path = remoteFile.Substring( 0, Math.Max( 1, remoteFile.LastIndexOf( '/' ) ) );
            // The file name is the text after the last slash; the directory part was taken from
            // the text before it.
            remoteFile = remoteFile.Substring( remoteFile.LastIndexOf( '/' ) + 1 );


            // Changes into the target directory so that STOR is given only the bare file name.
            OperateResult<string> cwdResult = SendCommandAndCheckAuth( pipeTcpNet, "CWD " + path );
            if (!cwdResult.IsSuccess) return OperateResult.CreateFailedResult<string>( cwdResult );

            // 被动模式
            OperateResult<PipeTcpNet> pasvResult = PasvCommand( pipeTcpNet );
            if (!pasvResult.IsSuccess) return OperateResult.CreateFailedResult<string>( pasvResult );
            PipeTcpNet dataPipe = pasvResult.Content;

            // Size is taken from the local file once it is opened for the transfer.
            FtpFileResult result = new FtpFileResult
            {
                PipeTcpNet = dataPipe,
                Files = new List<FtpFileItem>( ) {
                    new FtpFileItem( ) { Name = localFile, }
                }
            };
            result.ProcessReport = processReport;
            result.CancelToken   = cancelToken;

            // The data connection is opened before STOR, because some servers accept it before
            // they send the preliminary reply.
            if (!PipeConnectServer( result )) { CloseFtpClient( pipeTcpNet ); return new OperateResult( result.ErrorMessage ); }
            // Same order as in DownloadFile: with serverInfo 1 the sender starts before STOR, and
            // otherwise it starts after the STOR reply.
            if (serverInfo == 1) ThreadPool.QueueUserWorkItem( ThreadPool_UploadFile, result );

            // 发送指令
            OperateResult<string> storResult = SendCommandAndCheckAuth( pipeTcpNet, "STOR " + remoteFile );
            if (!storResult.IsSuccess)
            {
                dataPipe.CloseCommunication( );
                return OperateResult.CreateFailedResult<string>( storResult );
            }

            // The sender is queued only after the server has accepted STOR, so no bytes are sent
            // to a rejected upload.
            if (!(serverInfo == 1)) ThreadPool.QueueUserWorkItem( ThreadPool_UploadFile, result );

            // Same waiting rule as in DownloadFile, including the extra pause that lets the worker
            // store ErrorMessage after IsCompleted.
            while (true)
            {
                LanneliaHelper.ThreadSleep( 20 );
                if (result.IsCompleted)
                {
                    LanneliaHelper.ThreadSleep( 20 );
                    break;
                }
            }

            if (!string.IsNullOrEmpty( result.ErrorMessage ))
            {
                dataPipe.CloseCommunication( );
                CloseFtpClient( pipeTcpNet );
                return new OperateResult( result.ErrorMessage );
            }

            // The worker closes the data connection at the end of the file, which in FTP stream
            // mode marks the end of the upload. The server's completion reply is read only after
            // that.
            OperateResult<byte[]> okResult = ReceiveHelper( pipeTcpNet );
            if (!okResult.IsSuccess)
            {
                dataPipe.CloseCommunication( );
                return OperateResult.CreateFailedResult<string>( okResult );
            }

            CloseFtpClient( pipeTcpNet );
            return CheckResultContent( Encoding.UTF8.GetString( okResult.Content ), null );
        }

        /// <summary>
        /// Reads the local file in 4096-byte blocks and sends each block on the data pipe. Size is
        /// set from the file length when the file opens, so progress reports have a total. Reaching
        /// the end of the file closes the data pipe and ends the transfer without an error.
        /// </summary>
        private void ThreadPool_UploadFile( object obj )
        {
            if (obj is FtpFileResult result)
            {
                PipeTcpNet dataPipe = result.PipeTcpNet;

                long alreadyLength = 0;
                byte[] sendBytes   = new byte[4096];
                try
                {
                    // FileMode.Open means a missing local file throws, and the catch below turns
                    // it into ErrorMessage.
                    using (FileStream fs = new FileStream( result.Files[0].Name, FileMode.Open, FileAccess.Read ))
                    {
                        result.Files[0].Size = fs.Length;
                        while (true)
                        {
                            // Read returns 0 only at the end of the file; an empty file sends
                            // nothing and closes the data pipe at once.
                            int count = fs.Read( sendBytes, 0, sendBytes.Length );
                            if (count == 0)
                            {
                                result.IsCompleted = true;
                                dataPipe.CloseCommunication( );
                                break;
                            }
                            OperateResult send = dataPipe.Send( sendBytes, 0, count );
                            if (!send.IsSuccess)
                            {
                                result.IsCompleted = true;
                                dataPipe.CloseCommunication( );
                                result.ErrorMessage = $"Upload file[{result.Files[0].Size}] failed: " + send.Message;
                                break;
                            }

                            alreadyLength += count;

                            // 检查是否需要取消上传
                            if (result.CancelToken != null)
                            {
                                if (result.CancelToken.IsCancelled)
                                {
                                    result.IsCompleted = true;
                                    dataPipe.CloseCommunication( );
                                    result.ErrorMessage = "User Cancelled";
                                    break;
                                }
                            }

                            // For a 10000-byte file the reports are 4096, 8192 and 10000, each
                            // with the total 10000.
                            result.ProcessReport?.Invoke( alreadyLength, result.Files[0].Size );
                        }
                    }
                }
                catch (Exception ex)
                {
                    result.IsCompleted = true;
                    dataPipe.CloseCommunication( );
                    result.ErrorMessage = ex.Message;
                }
            }
        }


        /// <summary>
        /// [自校] 删除服务器上的文件信息，需要指定服务器上的文件<br />
        /// Delete the file information on the server, you need to specify the file on the server
        /// </summary>
        /// <param name="remoteFile">服务器的文件名</param>
        /// <returns>是否成功</returns>
        public OperateResult DeleteFile( string remoteFile )
        {
            if (!remoteFile.StartsWith( "/" )) remoteFile = "/" + remoteFile;

            OperateResult<PipeTcpNet> pipeResult = CreatePipe( );
            if (!pipeResult.IsSuccess) return OperateResult.CreateFailedResult<string>( pipeResult );
            PipeTcpNet pipeTcpNet = pipeResult.Content;

            // DELE is given the full absolute path, so no CWD is needed first.
            OperateResult<string> delResult = SendCommandAndCheckAuth( pipeTcpNet, "DELE " + remoteFile );
            if (!delResult.IsSuccess) return OperateResult.CreateFailedResult<string>( delResult );

            CloseFtpClient( pipeTcpNet );
            return OperateResult.CreateSuccessResult();
        }

        /// <summary>
        /// Removes a directory on a control pipe that is already logged in. With clearFiles it
        /// first lists the directory, recurses into subdirectories and deletes files, stopping at
        /// the first failure. For "/a" holding file x and directory b, the order is list /a,
        /// recurse into /a/b, DELE /a/x and then RMD /a. All paths are absolute, so the CWD done by
        /// each listing does not affect them.
        /// </summary>
        private OperateResult DeleteDirectoryHelper( PipeTcpNet pipe, string path, bool clearFiles )
        {
            if (clearFiles)
            {
                OperateResult<FtpFileItem[]> listResult = ListHelper( pipe, path );
                if (!listResult.IsSuccess) return OperateResult.CreateFailedResult<string>( listResult );

                foreach (var item in listResult.Content)
                {
                    if (item.IsDirectory)
                    {
                        // The child path is built by plain concatenation, so "/a" and "b" give
                        // "/a/b".
                        OperateResult ret = DeleteDirectoryHelper( pipe, path + "/" + item.Name, clearFiles );
                        if (!ret.IsSuccess)
                        {
                            return OperateResult.CreateFailedResult<string>(ret);
                        }
                    }
                    else
                    {
                        OperateResult<string> removeResult = SendCommandAndCheckAuth( pipe, "DELE " + path + "/" + item.Name );
                        if (!removeResult.IsSuccess) return OperateResult.CreateFailedResult<string>( removeResult );
                    }
                }
            }

            // RMD is sent with the full path. Without clearFiles, whether a non-empty directory is
            // removed depends only on the server's reply.
            OperateResult<string> delResult = SendCommandAndCheckAuth( pipe, "RMD " + path );
            if (!delResult.IsSuccess) return OperateResult.CreateFailedResult<string>( delResult );

            return OperateResult.CreateSuccessResult( );
        }

        /// <summary>
        /// [自校] 删除服务器上的文件夹信息，需要指定服务器上的文件夹<br />
        /// Delete the folder information on the server, you need to specify the folder on the server
        /// </summary>
        /// <param name="path">服务器的文件夹信息</param>
        /// <param name="clearFiles">是否清空文件夹</param>
        /// <returns>是否成功</returns>
        public OperateResult DeleteDirectory( string path, bool clearFiles = false )
        {
            if (!path.StartsWith( "/" )) path = "/" + path;

            OperateResult<PipeTcpNet> pipeResult = CreatePipe( );
            if (!pipeResult.IsSuccess) return OperateResult.CreateFailedResult<string>( pipeResult );
            PipeTcpNet pipeTcpNet = pipeResult.Content;

            // The whole tree is handled on one control connection, and a single QUIT follows only
            // after success.
            OperateResult result = DeleteDirectoryHelper( pipeTcpNet, path, clearFiles );
            if (!result.IsSuccess) return OperateResult.CreateFailedResult<string>( result );

            CloseFtpClient( pipeTcpNet );
            return OperateResult.CreateSuccessResult();
        }

        /// <summary>
        /// [自校] 创建服务器上的文件夹，需要指定服务器上的文件夹<br />
        /// Create a folder on the server, you need to specify the folder on the server
        /// </summary>
        /// <param name="path">服务器的文件夹信息</param>
        /// <returns>是否成功</returns>
        public OperateResult CreateDirectory( string path )
        {
            if (!path.StartsWith( "/" )) path = "/" + path;

            // 移除最后的/符号，如果有的话
            if (path.Length > 2 && path.EndsWith( "/" ))
            {
                // Only paths longer than two characters lose a trailing slash; "/a/" becomes "/a".
                path = path.Substring( 0, path.Length - 1 );
            }

            OperateResult<PipeTcpNet> pipeResult = CreatePipe( );
            if (!pipeResult.IsSuccess) return OperateResult.CreateFailedResult<string>( pipeResult );
            PipeTcpNet pipeTcpNet = pipeResult.Content;

            string workPath   = "/";
            // Splitting on the last slash turns "/a/b/c" into CWD "/a/b" and then MKD "c". For
            // "/c" the index is 0, so no CWD is sent and MKD is given "/c".
            int index         = path.LastIndexOf( workPath );
            if (index > 0)
            {
                // 分割文件路径的操作
                workPath = path.Substring( 0, index );
                path     = path.Substring( index + 1 );

                OperateResult<string> cwdResult = SendCommandAndCheckAuth( pipeTcpNet, "CWD " + workPath );
                if (!cwdResult.IsSuccess) return OperateResult.CreateFailedResult<string>( cwdResult );
            }

            // Only the last path segment is created; intermediate directories are not created
            // here.
            OperateResult<string> mkdResult = SendCommandAndCheckAuth( pipeTcpNet, "MKD " + path );
            if (!mkdResult.IsSuccess) return OperateResult.CreateFailedResult<string>( mkdResult );

            CloseFtpClient( pipeTcpNet );
            return OperateResult.CreateSuccessResult();
        }

        /// <summary>
        /// [自校] 文件夹重命名操作，需要指定服务器上的文件夹名称<br />
        /// Folder rename operation. You need to specify the folder name on the server.
        /// </summary>
        /// <param name="oldPath">老的文件夹全路径信息 --> "/Folder/OldPath"</param>
        /// <param name="newPath">新的文件夹全路径信息 --> "/Folder/NewPath"</param>
        /// <returns>是否成功</returns>
        public OperateResult RenameFolder( string oldPath, string newPath )
        {
            // Empty paths and the root are refused before any connection is made.
            if (string.IsNullOrEmpty( oldPath ) || oldPath == "/") return new OperateResult( "Old path invalid. can not be empty or '/'" );
            if (string.IsNullOrEmpty( newPath ) || newPath == "/") return new OperateResult( "New path invalid. can not be empty or '/'" );
            // One trailing slash and then one leading slash are removed from each path, so
            // "/Folder/Old/" becomes "Folder/Old".
            if (oldPath.EndsWith( "/" )) oldPath = oldPath.Substring( 0, oldPath.Length - 1 );
            if (newPath.EndsWith( "/" )) newPath = newPath.Substring( 0, newPath.Length - 1 );
            if (oldPath.StartsWith( "/" )) oldPath = oldPath.Substring( 1 );
            if (newPath.StartsWith( "/" )) newPath = newPath.Substring( 1 );

            // 分割出相同的路径部分
            string parentPath = "/";
            // Both paths have lost their leading slash at this point. For "/Folder/Old",
            // parentPath becomes "Folder" and the CWD below goes to "/Folder" from the root.
            if (oldPath.Contains( "/" ))
            {
                // "Folder/Old" gives a parentPath of "Folder" and an oldPath of "Old". A name
                // without a slash keeps the parentPath "/", which is the root.
                parentPath = oldPath.Substring( 0, oldPath.LastIndexOf( '/' ) );
                oldPath = oldPath.Substring( oldPath.LastIndexOf( '/' ) + 1 );
            }

            if (newPath.Contains( "/" ))
            {
                string newParentPath = newPath.Substring( 0, newPath.LastIndexOf( '/' ) );
                // A move between directories is refused before connecting. For "Folder/Old" to
                // "Folder/New" both parents are "Folder", so the rename proceeds with "New".
                if (newParentPath != parentPath) return new OperateResult( "Can't rename to different folder." );
                newPath = newPath.Substring( newPath.LastIndexOf( '/' ) + 1 );
            }

            OperateResult<PipeTcpNet> pipeResult = CreatePipe( );
            if (!pipeResult.IsSuccess) return OperateResult.CreateFailedResult<string>( pipeResult );
            PipeTcpNet pipeTcpNet = pipeResult.Content;

            // TrimStart makes both cases rooted: a parentPath of "/" sends "CWD /" and "Folder"
            // sends "CWD /Folder".
            OperateResult<string> cwdResult = SendCommandAndCheckAuth( pipeTcpNet, "CWD /" + parentPath.TrimStart( '/' ) );
            if (!cwdResult.IsSuccess) return OperateResult.CreateFailedResult<string>( cwdResult );

            // RNFR and RNTO are sent back to back on the same connection, both with bare names
            // relative to the directory just entered.
            OperateResult<string> rnfrResult = SendCommandAndCheckAuth( pipeTcpNet, "RNFR " + oldPath );
            if (!rnfrResult.IsSuccess) return OperateResult.CreateFailedResult<string>( rnfrResult );

            OperateResult<string> rntoResult = SendCommandAndCheckAuth( pipeTcpNet, "RNTO " + newPath );
            if (!rntoResult.IsSuccess) return OperateResult.CreateFailedResult<string>( rntoResult );

            CloseFtpClient( pipeTcpNet );
            return OperateResult.CreateSuccessResult();
        }

        /// <summary>
        /// [自校] 文件重命名操作，需要指定服务器上的文件名，新的文件名，如果使用全路径信息时需要两个路径一致。<br />
        /// File rename operation, you need to specify the file name on the server, the new file name, if you use the full path information, you need two paths to be consistent.
        /// </summary>
        /// <param name="oldName">老的文件全路径信息 --> "/Folder/Folder2/OldFile.txt"</param>
        /// <param name="newName">新的文件全路径信息 --> "/Folder/Folder2/NewFile.txt"</param>
        /// <returns>是否成功</returns>
        public OperateResult RenameFile( string oldName, string newName )
        {
            // Files go through the same RNFR and RNTO steps as folders, so the same-directory rule
            // and the path checks apply to files too.
            return RenameFolder( oldName, newName );
        }

        #endregion

        #region Properties

        /// <inheritdoc cref="FtpServer.Username"/>
        public string Username { get; set; } = "anonymous";

        /// <inheritdoc cref="FtpServer.Password"/>
        public string Password { get; set; }

        /// <inheritdoc cref="FtpServer.SystemType"/>
        public string SystemType { get; private set; } = "";

        // 服务器类型
        private int serverInfo = 0;
        // 当使用被动模式的时候是否需要使用IP地址还是使用实际的地址
        private bool pasvUseIp = false;

        #endregion

        #region Object Override

        /// <inheritdoc/>
        public override string ToString( ) => $"FtpClient[{IpAddress}:{Port}]";

        #endregion
    }
}
