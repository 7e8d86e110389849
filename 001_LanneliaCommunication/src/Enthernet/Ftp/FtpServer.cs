/*
 * Runs an FTP server over TCP. For each new connection, ThreadPoolLogin sends the greeting,
 * answers the commands allowed before login and checks USER/PASS. It then stores an FtpSession and
 * arms a zero-byte asynchronous receive on the control socket. Each time that receive completes,
 * ReceiveAsyncCallback reads one CRLF-terminated command, runs it against files under
 * CurrentDirectory through the session's virtual-to-physical path mapping, replies, and arms the
 * receive again. Passive transfers open a PasvServer listener on a random port from the configured
 * range, wait for the client to connect, then send listings or files, or write an upload from
 * ReceiveFileAsyncCallback while the handler polls for completion. The session list is shared
 * across callbacks and only changed under ftpSessionLock; a failed SendCommand or ReceiveCommand
 * removes and closes the session.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using LanneliaCommunication.Core;
using LanneliaCommunication.Core.IMessage;
using LanneliaCommunication.Core.Net;
using LanneliaCommunication.Core.Pipe;
using LanneliaCommunication.LogNet;
using System.IO;

namespace LanneliaCommunication.Enthernet.Ftp
{
	/// <summary>
	/// Ftp server implementation
	/// </summary>
	public class FtpServer : CommunicationTcpServer
	{
		
		#region Constructor

		/// <summary>
		/// Instantiate a default object
		/// </summary>
		public FtpServer( )
		{
			// The delegates are built once here and reused for every BeginReceive, so each re-arm
			// does not allocate a new delegate.
			receiveAsyncCallback      = ReceiveAsyncCallback;
			receiveFileAsyncCallback  = ReceiveFileAsyncCallback;
		}

		#endregion


		#region Private Member

		private AsyncCallback receiveAsyncCallback;                             // 接收第一个报文的数据回调
		private AsyncCallback receiveFileAsyncCallback;                         // 接收文件的数据回调
		/// <summary>
		/// Physical base folder: every client path is resolved as this folder plus the session's
		/// normalized virtual path.
		/// </summary>
		private string        currentDirectory  = "";                           // 当前的文件夹位置
		/// <summary>
		/// Added in ThreadPoolLogin after a successful login and removed by RemoveFtpSession, both
		/// under ftpSessionLock.
		/// </summary>
		private List<FtpSession> ftpSessions  = new List<FtpSession>( );        // 账户登录的数据信息
		private object        ftpSessionLock    = new object( );                // 登录的账户的操作锁

		private bool          allowAnonymous    = true;                         // 是否允许匿名账户的登录
		private bool          downloadOnly      = false;                        // 服务器是否只能下载文件
		/// <summary>
		/// Random.Next treats the maximum as exclusive, so passive ports are drawn from 50000 up to
		/// 59999 by default.
		/// </summary>
		private int           portPasvMin       = 50000;
		private int           portPasvMax       = 60000;

		#endregion


		#region Public Properties

		/// <summary>
		/// The current folder name, please note that no slash is allowed at the end of the folder setting. If the folder does not exist, it will be created automatically
		/// </summary>
		public string CurrentDirectory
		{
			get => currentDirectory;
			set 
			{
				// Null is turned into an empty string so the EndsWith and Substring calls below
				// cannot fail on null.
				if (string.IsNullOrEmpty( value )) value = String.Empty;
				// Only one trailing backslash is removed; "C:\ftp\" becomes "C:\ftp", so joining
				// it with a normalized path that starts with a separator gives a single separator.
				if (value.EndsWith( "\\" ))
				{
					value = value.Substring( 0, value.Length - 1 );
				}

				// The folder is created before it is stored, so the getter only returns a folder
				// that existed when it was set.
				if (!Directory.Exists( value ))
				{
					Directory.CreateDirectory( value );
				}
				currentDirectory = value;
			}
		}

		/// <summary>
		/// Currently logged in account information
		/// </summary>
		public FtpSession[] Sessions { get { lock (ftpSessionLock) { return ftpSessions.ToArray( ); } } }

		/// <summary>
		/// Gets or sets whether to allow anonymous account login to access the server, the password can be set arbitrarily. The default is allowed. If you need to verify the account forcibly, please set it to False
		/// </summary>
		public bool AllowAnonymous
		{
			get => allowAnonymous;
			set => allowAnonymous = value;
		}

		/// <summary>
		/// Gets or sets whether the current server can only download files. If so, the client cannot perform upload files, delete, or create folders on the server. All accounts follow access restrictions.
		/// </summary>
		public bool DownloadOnly
		{
			get => downloadOnly;
			set => downloadOnly = value;
		}

		/// <summary>
		/// Pasv specifies the range of ports, the minimum and maximum values. When transferring data, a random port within the specified port range will be used.
		/// </summary>
		/// <param name="range">string of port range</param>
		public void SetPasvPortRange( string range )
		{
			// 查找指定范围内的Pasv的数据端口指定
			MatchCollection matchs = Regex.Matches( range, "[0-9]+" );
			// Every run of digits counts as one number, so "50000-50100", "50000,50100" and "50000
			// 50100" all give two matches. With zero matches, or more than two, the range is left
			// unchanged.
			if(matchs.Count == 1)
			{
				portPasvMin = Convert.ToInt32( matchs[0].Value );
				// Because the upper bound is exclusive, the single value "50000" gives min 50000
				// and max 50001, so every passive port is 50000.
				portPasvMax = portPasvMin + 1;
			}
			else if(matchs.Count == 2)
			{
				// The order of the two numbers does not matter: "60000-50000" becomes min 50000
				// and max 60000 through the Min/Max below.
				int portMin = Convert.ToInt32( matchs[0].Value );
				int portMax = Convert.ToInt32( matchs[1].Value );
				portPasvMin = Math.Min( portMin, portMax );
				portPasvMax = Math.Max( portMin, portMax );
				// The maximum is capped at 65535. Because it is exclusive, the highest port that
				// can be drawn is 65534.
				if (portPasvMin < 0) portPasvMin = 0;
				if (portPasvMax < 0 || portPasvMax > 65535) portPasvMax = 65535;

				// An equal pair such as "50000-50000" would leave Random.Next an empty range, so
				// the maximum is raised by one to make that single port selectable.
				if (portPasvMin == portPasvMax)
				{
					portPasvMax = portPasvMin + 1;
				}
			}
		}

		/// <summary>
		/// Custom account verification business functions. When you set <see cref="AllowAnonymous" /> to False, you cannot log in anonymously and need to perform client-side user name and password verification.
		/// </summary>
		public Func<string, string, FtpSession, OperateResult> CheckAccountFunction { get; set; }

		#endregion


		#region Session Operation

		/// <summary>
		/// Only the call that actually removes the session from the list closes the pipe and logs.
		/// Repeated removal of the same session, from several failure paths, therefore does
		/// nothing.
		/// </summary>
		private void RemoveFtpSession( FtpSession session, string reason )
		{
			lock (ftpSessionLock)
			{
				// List.Remove returns false when the session was already removed or was never
				// added.
				if (ftpSessions.Remove( session ))
				{
					session.Session.CloseCommunication( );
					LogNet?.WriteDebug( ToString( ), $"{session.Session} User:{session.UserName} logged out. Reason:{reason}" );
				}
			}
		}

		/// <summary>
		/// Used before login, while the session encoding is not known yet, so replies are always
		/// UTF-8. An example reply line is "331 User name okay, need password.\r\n".
		/// </summary>
		private OperateResult SendString( PipeTcpNet pipe, int code, string msg )
		{
			string sendString = $"{code} {msg}\r\n";
			LogNet?.WriteDebug( ToString( ), $"Send<{pipe}> {code} {msg}" );
			return pipe.Send( Encoding.UTF8.GetBytes( sendString ) );
		}

		/// <summary>
		/// Used after login: the reply is encoded with the session's encoding, which OPTS UTF8 ON
		/// can switch to UTF-8.
		/// </summary>
		private OperateResult SendString( FtpSession session, int code, string msg )
		{
			string sendString = $"{code} {msg}\r\n";
			LogNet?.WriteDebug( ToString( ), $"Send<{session.Session}> {code} {msg}" );
			return session.Session.Send( session.Encoding.GetBytes( sendString ) );
		}

		/// <summary>
		/// The return value means "stop": true when the send failed and the session was closed, so
		/// callers return at once and do not re-arm the receive. The optional passive listener is
		/// closed too, so its port does not stay open.
		/// </summary>
		private bool SendCommand( FtpSession session, int code, string msg, PasvServer pasv = null )
		{
			OperateResult result = SendString( session, code, msg );
			if(!result.IsSuccess)
			{
				pasv?.Close( );
				RemoveFtpSession( session, result.Message );
				return true;
			}
			return false;
		}

		/// <summary>
		/// Pre-login receive. It reads up to CR LF and decodes as UTF-8 only for the log.
		/// </summary>
		private OperateResult<byte[]> ReceiveHelper( PipeTcpNet pipe )
		{
			// 13 and 10 are CR and LF. SpecifiedCharacterMessage makes ReceiveMessage block until
			// that pair arrives, so one call returns one FTP command line.
			OperateResult<byte[]> commandResult = pipe.ReceiveMessage( new SpecifiedCharacterMessage( 13, 10 ) );
			if(commandResult.IsSuccess)
			{
				// 记录模式下输出
				string logText = Encoding.UTF8.GetString( commandResult.Content ).Trim( );
				// The password command is masked before logging, so passwords do not appear in the
				// debug log.
				if (logText.StartsWith( "PASS ", StringComparison.OrdinalIgnoreCase )) logText = "PASS ******";
				LogNet?.WriteDebug( ToString( ), $"Recv<{pipe}> {logText}" );
			}
			return commandResult;
		}

		/// <summary>
		/// Same true-means-stop rule as SendCommand. On success, command holds the trimmed line
		/// decoded with the session encoding.
		/// </summary>
		private bool ReceiveCommand( FtpSession session, out string command, PasvServer pasv = null )
		{
			command = null;
			OperateResult<byte[]> commandResult = session.Session.ReceiveMessage( new SpecifiedCharacterMessage( 13, 10 ) );
			if(!commandResult.IsSuccess)
			{
				pasv?.Close( );
				RemoveFtpSession( session, commandResult.Message );
				return true;
			}
			else
			{
				// 记录模式下输出
				LogNet?.WriteDebug( ToString( ), $"Recv<{session.Session}> {session.Encoding.GetString( commandResult.Content ).Trim( )}" );
				// The content is decoded a second time here. The log call above is skipped
				// entirely when LogNet is null, so this line does not depend on it.
				command = session.Encoding.GetString( commandResult.Content ).Trim( );
				return false;
			}
		}

		/// <summary>
		/// Reads one command line, ignores its content, and answers with the given code. A receive
		/// failure is passed back without sending anything.
		/// </summary>
		private OperateResult ReceiveAndSend(PipeTcpNet pipe, int code, string msg)
		{
			OperateResult<byte[]> commandResult = ReceiveHelper( pipe );
			if (!commandResult.IsSuccess) return commandResult;
			return SendString( pipe, code, msg );
		}

		/// <summary>
		/// Two-step login. The USER line has already been read by the caller, and this method reads
		/// the PASS line. On every failure path the client gets a reply and, except when a send
		/// fails, the pipe is closed.
		/// </summary>
		private OperateResult<FtpSession> CheckUser(PipeTcpNet pipe, string command)
		{
			OperateResult send = null;
			// 第一步骤，用户名判断
			if (command.StartsWith( "USER ", StringComparison.OrdinalIgnoreCase ))
			{
				send = SendString( pipe, 331, "User name okay, need password." );
				if (!send.IsSuccess) return OperateResult.CreateFailedResult<FtpSession>( send );
			}
			else
			{
				// Any first command other than USER closes the connection.
				send = SendString( pipe, 500, "Syntax error, command unrecognized. please send USER" );
				pipe.CloseCommunication( );
				return new OperateResult<FtpSession> ( );
			}

			// 第二步骤，密码判断
			OperateResult<byte[]> commandResult = ReceiveHelper( pipe );
			if (!commandResult.IsSuccess) return OperateResult.CreateFailedResult<FtpSession>( commandResult );
			string passCommand = Encoding.UTF8.GetString( commandResult.Content ).Trim( );
			if(passCommand.StartsWith( "PASS ", StringComparison.OrdinalIgnoreCase ))
			{
				// "USER bob" minus the 5-character "USER " prefix gives "bob", and "PASS secret"
				// gives "secret" in the same way.
				string user = command.Substring( 5 );
				string pass = passCommand.Substring( 5 );
				FtpSession session = new FtpSession
				{
					Session          = pipe,
					UserName         = user,
					CurrentDirectory = "/",
					CanUpload        = true
				};

				// The comparison is ordinal and case-sensitive, so only the exact lowercase name
				// "anonymous" skips the password check.
				if (allowAnonymous && user.Equals("anonymous"))
				{
					// 接受所有的匿名账户登录
				}
				else
				{
					// With no verification function set, every account except the allowed
					// anonymous one is refused.
					if (CheckAccountFunction == null)
					{
						send = SendString( pipe, 531, "User " + user + " not allow login." );
						if (!send.IsSuccess) return OperateResult.CreateFailedResult<FtpSession>( send );

						pipe?.CloseCommunication( );
						return new OperateResult<FtpSession> ( );
					}
					else
					{
						// The session is passed in before it is registered, so the verification
						// function can set CanUpload, CanEdit, Tag or CurrentDirectory for this
						// account.
						OperateResult check = CheckAccountFunction( user, pass, session );
						if (!check.IsSuccess)
						{
							// The error code from the verification result is sent as the FTP reply
							// code, so the function decides which 5xx code the client sees.
							send = SendString( pipe, check.ErrorCode, "User " + user + " login failed. " + check.Message );
							if (!send.IsSuccess) return OperateResult.CreateFailedResult<FtpSession>( send );

							pipe?.CloseCommunication( );
							return new OperateResult<FtpSession> ( );
						}
					}
				}

				send = SendString( pipe, 230, "User logged in." );
				if (!send.IsSuccess) return OperateResult.CreateFailedResult<FtpSession>( send );
				return OperateResult.CreateSuccessResult( session );
			}
			else
			{
				send = SendString( pipe, 500, "Syntax error, command unrecognized. please send PASS" );
				pipe.CloseCommunication( );
				return OperateResult.CreateFailedResult<FtpSession> ( send );
			}
		}

		#endregion


		#region Socket Login

		/// <summary>
		/// 子类如果想要扩展其他的功能，请继承当前的类，然后注销掉当前的方法，重写新的方法替代<br />
		/// If the subclass wants to extend other functions, please inherit the current class, then log out the current method and rewrite the new method instead.
		/// </summary>
		/// <param name="pipe">数据管道</param>
		/// <param name="endPoint">当前的连接信息</param>
		protected override void ThreadPoolLogin(PipeTcpNet pipe, IPEndPoint endPoint)
		{
			// If the greeting cannot be sent, the method returns without closing the pipe here.
			OperateResult send = SendString( pipe, 220, "LanneliaCommunication FTP Service" );
			if (!send.IsSuccess) return;

			// Commands before login are always decoded as UTF-8. This variable only records the
			// encoding the session will use after login, and OPTS UTF8 ON changes it.
			Encoding encodingTmp = Encoding.Default;

			// Loops over the commands allowed before login (OPTS, SYST, AUTH). The loop only ends
			// with USER, with an unknown command or with a failed receive or send.
			while (true)
			{
				// 等待用户验证
				OperateResult<byte[]> commandResult = ReceiveHelper( pipe );
				if (!commandResult.IsSuccess) return;
				string command = Encoding.UTF8.GetString( commandResult.Content ).Trim( );

				#region Check Command

				if (command.StartsWith( "OPTS", StringComparison.OrdinalIgnoreCase ))
				{
					// The index must be greater than zero, so "UTF8 ON" has to come after the OPTS
					// prefix, as in "OPTS UTF8 ON", where it sits at index 5.
					if(command.IndexOf("UTF8 ON", StringComparison.OrdinalIgnoreCase) > 0)
					{
						encodingTmp = Encoding.UTF8;
						if (!SendString( pipe, 200, "OPTS UTF8 command successful - UTF8 encoding now ON." ).IsSuccess) return;
					}
					else
					{
						if (!SendString( pipe, 200, command + " command successful" ).IsSuccess) return;
					}
				}
				else if (command.Equals( "SYST", StringComparison.OrdinalIgnoreCase ))
				{
					if (!SendString( pipe, 215, Environment.OSVersion.VersionString ).IsSuccess) return;
				}
				else if (command.StartsWithNoCase("AUTH TLS"))
				{
					// Explicitly does not support SSL/TLS connections
					if (!SendString( pipe, 534, "Local policy on server does not allow TLS secure connections." ).IsSuccess) return;
				}
				else if (command.StartsWithNoCase( "AUTH SSL" ))
				{
					// Explicitly does not support SSL/TLS connections
					if (!SendString( pipe, 534, "Local policy on server does not allow TLS secure connections." ).IsSuccess) return;
				}
				else if (command.StartsWith( "USER ", StringComparison.OrdinalIgnoreCase ))
				{
					// 验证用户名和密码，以及登录
					OperateResult<FtpSession> check = CheckUser( pipe, command );
					// CheckUser has already replied and, where needed, closed the pipe, so nothing
					// more is done here.
					if (!check.IsSuccess) return;

					try
					{
						// The encoding chosen before login is carried into the session, because
						// later commands are decoded with session.Encoding.
						check.Content.Encoding = encodingTmp;
						// A zero-length BeginReceive reads no data. It only signals that the
						// control socket has something readable, and ReceiveAsyncCallback then
						// reads the whole line through the pipe.
						check.Content.Session.Socket.BeginReceive( new byte[0], 0, 0, SocketFlags.None, receiveAsyncCallback, check.Content );
						// The session is added after the receive is armed. If BeginReceive throws,
						// it is never listed.
						lock(ftpSessionLock)
						{
							ftpSessions.Add( check.Content );
						}
					}
					catch (Exception ex)
					{
						pipe.CloseCommunication( );
						LogNet?.WriteException( "ThreadPoolLogin.BeginReceive", ex );
					}
					return;
				}
				else
				{
					// Any command other than the ones above, before login, ends the connection.
					// The result of the send is ignored because the pipe is closed anyway.
					SendString( pipe, 500, "Syntax error, command unrecognized. please send USER" );
					pipe.CloseCommunication( );
					return;
				}

				#endregion
			}
		}

		#endregion


		#region Socket Receive

		/// <summary>
		/// Re-arms the zero-byte receive after a passive-mode command that ended early. If that
		/// fails, the session is dropped.
		/// </summary>
		private void BeginReceiveAgain( FtpSession ftpSession )
		{
			try
			{
				ftpSession.Session.Socket.BeginReceive( new byte[0], 0, 0, SocketFlags.None, receiveAsyncCallback, ftpSession );
			}
			catch (Exception ex)
			{
				RemoveFtpSession( ftpSession, "BeginReceiveAgain Ex:" + ex.Message );
			}
		}

		/// <summary>
		/// Runs once per command on the control connection. It completes the zero-byte receive,
		/// reads and handles one command synchronously, and re-arms at the end. Branches that close
		/// or remove the session return before the re-arm.
		/// </summary>
		private void ReceiveAsyncCallback( IAsyncResult iar )
		{
			if (iar.AsyncState is FtpSession ftpSession)
			{
				// 尝试接收数据，出现错误的时候关闭
				try
				{
					// Completes the zero-byte read. A disposed or broken socket shows up as an
					// exception here and removes the session.
					ftpSession.Session.Socket.EndReceive( iar );
				}
				catch (ObjectDisposedException)
				{
					RemoveFtpSession( ftpSession, $"Server disposed" );
					return;
				}
				catch (SocketException se)
				{
					RemoveFtpSession( ftpSession, $"Socket exception: {se.SocketErrorCode}" );
					return;
				}
				catch (Exception ex)
				{
					RemoveFtpSession( ftpSession, "Exception: " + ex.Message );
					return;
				}

				// 接收客户端的命令
				PipeTcpNet pipe = ftpSession.Session;
				// Blocks until a full CRLF-terminated line is read. Command names are matched
				// case-insensitively below.
				if (ReceiveCommand( ftpSession, out string command )) return;

				// 区分各种命令
				if (command.Equals( "QUIT", StringComparison.OrdinalIgnoreCase ))
				{
					// 退出FTP
					SendString( pipe, 221, "Goodbye." );
					// The pipe is closed here before RemoveFtpSession, so the goodbye reply is
					// sent before the connection ends.
					pipe.CloseCommunication( );
					// RemoveFtpSession calls CloseCommunication again when it removes the session
					// from the list.
					RemoveFtpSession( ftpSession, "User quit" );
					return;
				}
				else if (command.StartsWith( "OPTS", StringComparison.OrdinalIgnoreCase ))
				{
					// Same rule as before login: "UTF8 ON" must follow the OPTS prefix, and only
					// then does the session switch to UTF-8 for later commands and replies.
					if (command.IndexOf( "UTF8 ON", StringComparison.OrdinalIgnoreCase ) > 0)
					{
						// From here on, both SendString(FtpSession, ...) and ReceiveCommand use
						// UTF-8 for this session.
						ftpSession.Encoding = Encoding.UTF8;
						if (!SendString( pipe, 200, "OPTS UTF8 command successful - UTF8 encoding now ON." ).IsSuccess) return;
					}
					else
					{
						if (!SendString( pipe, 200, command + " command successful" ).IsSuccess) return;
					}
				}
				else if (command.Equals( "SYST", StringComparison.OrdinalIgnoreCase ))
				{
					if (SendCommand( ftpSession, 215, Environment.OSVersion.VersionString )) return;
				}
				else if (command.Equals( "TYPE I", StringComparison.OrdinalIgnoreCase ))
				{
					if (SendCommand( ftpSession, 200, "Type set to I." )) return;
				}
				else if (command.Equals( "TYPE A", StringComparison.OrdinalIgnoreCase ))
				{
					if (SendCommand( ftpSession, 200, "Type set to A." )) return;
				}
				else if (command.StartsWith( "PWD", StringComparison.OrdinalIgnoreCase ))
				{
					// CurrentDirectory is the virtual path shown to the client, such as "/images",
					// never the physical path.
					if (SendCommand( ftpSession, 257, "\"" + ftpSession.CurrentDirectory + "\" is current directory." )) return;
				}
				else if (command.Equals( "CWD ..", StringComparison.OrdinalIgnoreCase ) || command.Equals( "CDUP", StringComparison.OrdinalIgnoreCase ))
				{
					// 注释：为啥有两种判断CWD command successfully，实际上CD确实存在两种
					// CWD和CDUP

					if (ftpSession.CurrentDirectory == "/")
					{
						// 这是根目录
						if (SendCommand( ftpSession, 550, "the system can not find the path specified." )) return;
					}
					else
					{
						// Going up drops the last segment: "/images/2020" has its last '/' at 7
						// and becomes "/images". "/images" has it at 0 and becomes "/".
						int index = ftpSession.CurrentDirectory.LastIndexOf( "/" );
						if (index > 0)
						{
							ftpSession.CurrentDirectory = ftpSession.CurrentDirectory.Substring( 0, index );
						}
						else
						{
							ftpSession.CurrentDirectory = "/";
						}
						if (SendCommand( ftpSession, 250, (command.Equals( "CDUP", StringComparison.OrdinalIgnoreCase ) ? "CDUP" : "CWD") + " command successfully." )) return;
					}
				}
				else if (command.StartsWith( "CWD", StringComparison.OrdinalIgnoreCase ))
				{
					// A relative path joins the current directory, and the result stays inside the served folder
					string physicalPath = ftpSession.GetPhysicalFilePath( CurrentDirectory, command.Substring( command.Length >= 4 ? 4 : 3 ).Trim( ) );
					// The physical path comes from FtpSession.GetPhysicalFilePath. An argument
					// starting with '/' is resolved from the root; other arguments are resolved
					// from the session directory. "." segments are dropped and ".." removes the
					// previous segment.
					if (!Directory.Exists( physicalPath ))
					{
						if (SendCommand( ftpSession, 550, "the system can not find the path specified." )) return;
					}
					else
					{
						// The base folder is cut off and separators are turned into '/'. With base
						// "C:\ftp", "C:\ftp\images" gives "/images", and the root "C:\ftp\" gives
						// "/".
						ftpSession.CurrentDirectory = physicalPath.Substring( CurrentDirectory.Length ).Replace( '\\', '/' );
						if (SendCommand( ftpSession, 250, "CWD command successfully." )) return;
					}
				}
				else if (command.StartsWith( "SIZE ", StringComparison.OrdinalIgnoreCase ))
				{
					// return the file size
					string physicalPath = ftpSession.GetPhysicalFilePath( CurrentDirectory, command.Substring( 4 ).Trim( ) );

					if (!File.Exists( physicalPath ))
					{
						if (SendCommand( ftpSession, 550, "the system can not find the file spcified." )) return;
					}
					else
					{
						try
						{
							FileInfo fileInfo = new FileInfo( physicalPath );
							// Reply 213 carries the size in bytes as decimal text, for example
							// "213 1048576".
							if (SendCommand( ftpSession, 213, fileInfo.Length.ToString( ) )) return;
						}
						catch (Exception ex)
						{
							RemoveFtpSession( ftpSession, ex.Message );
							return;
						}
					}
				}
				else if (command.StartsWith( "DELE ", StringComparison.OrdinalIgnoreCase ))
				{
					// Delete file operation
					if (downloadOnly)
					{
						// This server can download files only
						if (SendCommand( ftpSession, 550, "the system can download file only." )) return;
					}
					else if (!ftpSession.CanEdit)
					{
						// The account does not have the permission to delete files
						if (SendCommand( ftpSession, 550, "the account[" + ftpSession.UserName + "] have no DELE permission." )) return;
					}
					else
					{
						// "DELE a.txt" with Substring(4) gives " a.txt", which Trim turns into
						// "a.txt". The checks above run first, in this order: download-only, then
						// CanEdit, then the file exists.
						string physicalPath = ftpSession.GetPhysicalFilePath( CurrentDirectory, command.Substring( 4 ).Trim( ) );
						if (!File.Exists( physicalPath ))
						{
							if (SendCommand( ftpSession, 550, "the system can not find the file spcified." )) return;
						}
						else
						{
							try
							{
								File.Delete( physicalPath );
								if (SendCommand( ftpSession, 250, "DELE command successful." )) return;
							}
							catch (Exception ex)
							{
								if (SendCommand( ftpSession, 550, "DELE command failed. " + ex.Message )) return;
							}
						}
					}
				}
				else if (command.StartsWith( "MKD ", StringComparison.OrdinalIgnoreCase ))
				{
					// The same permission order as DELE applies: the server-wide download-only
					// flag before the account's CanEdit flag.
					if (downloadOnly)
					{
						if (SendCommand( ftpSession, 550, "the system can download file only." )) return;
					}
					else if (!ftpSession.CanEdit)
					{
						if (SendCommand( ftpSession, 550, "the account[" + ftpSession.UserName + "] have no MKD permission." )) return;
					}
					else
					{
						string physicalPath = ftpSession.GetPhysicalFilePath( CurrentDirectory, command.Substring( 4 ).Trim( ) );
						try
						{
							if (Directory.Exists( physicalPath ))
							{
								if (SendCommand( ftpSession, 550, "The system cannot find the path specified. " )) return;
							}
							else
							{
								Directory.CreateDirectory( physicalPath );
								if (SendCommand( ftpSession, 250, "MKD command successful." )) return;
							}
						}
						catch (Exception ex)
						{
							if (SendCommand( ftpSession, 550, "MKD command failed. " + ex.Message )) return;
						}
					}
				}
				else if (command.StartsWith( "RNFR ", StringComparison.OrdinalIgnoreCase ))
				{
					// file rename
					if (downloadOnly)
					{
						if (SendCommand( ftpSession, 550, "the system can download file only." )) return;
					}
					else if (!ftpSession.CanEdit)
					{
						if (SendCommand( ftpSession, 550, "the account[" + ftpSession.UserName + "] have no RNFR permission." )) return;
					}
					else
					{
						// The source path is resolved before the 350 reply. RNFR itself changes
						// nothing on disk.
						string oldName = ftpSession.GetPhysicalFilePath( CurrentDirectory, command.Substring( 5 ).Trim( ) );
						// Reply 350 tells the client to send the target name next.
						if (SendCommand( ftpSession, 350, "Requested file action pending further information." )) return;
						// The RNTO line is read synchronously inside this same callback, so the
						// two-command rename needs no state kept between callbacks.
						if (ReceiveCommand( ftpSession, out command )) return;

						// Any command other than RNTO cancels the rename with 550, and that
						// command is not run.
						if (!command.StartsWith( "RNTO ", StringComparison.OrdinalIgnoreCase ))
						{
							// The command is incorrect
							if (SendCommand( ftpSession, 550, "the command should be RNTO." )) return;
						}
						else
						{
							// The target is resolved against the session directory at the time of
							// RNTO. A name starting with '/' is resolved from the root.
							string newName = ftpSession.GetPhysicalFilePath( CurrentDirectory, command.Substring( 5 ).Trim( ) );

							// The specified name physically exists as a folder and not as a file
							if (!File.Exists( oldName ) && Directory.Exists( oldName ))
							{
								// folder
								if (Directory.Exists( newName ))
								{
									if (SendCommand( ftpSession, 550, "Cannot create a directory when that dir already exists." )) return;
								}
								else
								{
									try
									{
										// A folder rename is refused beforehand when the target
										// folder already exists. Other failures, such as a missing
										// parent, arrive as exceptions and are reported with 550.
										Directory.Move( oldName, newName );
										if (SendCommand( ftpSession, 250, "RNTO command successful." )) return;
									}
									catch (Exception ex)
									{
										if (SendCommand( ftpSession, 550, "RNTO command faild." + ex.Message )) return;
									}
								}
							}
							else
							{
								// normal file
								if (File.Exists( newName ))
								{
									if (SendCommand( ftpSession, 550, "Cannot create a file when that file already exists." )) return;
								}
								else
								{
									try
									{
										// This branch is also taken when the source does not exist
										// at all. File.Move then throws and the client gets the
										// 550 "RNTO command faild." reply.
										File.Move( oldName, newName );
										if (SendCommand( ftpSession, 250, "RNTO command successful." )) return;
									}
									catch (Exception ex)
									{
										if (SendCommand( ftpSession, 550, "RNTO command faild." + ex.Message )) return;
									}
								}
							}
						}
					}
				}
				else if (command.StartsWith( "RMD ", StringComparison.OrdinalIgnoreCase ))
				{
					if (downloadOnly)
					{
						if (SendCommand( ftpSession, 550, "the system can download file only." )) return;
					}
					else if (!ftpSession.CanEdit)
					{
						if (SendCommand( ftpSession, 550, "the account[" + ftpSession.UserName + "] have no RMD permission." )) return;
					}
					else
					{
						string physicalPath = ftpSession.GetPhysicalFilePath( CurrentDirectory, command.Substring( 4 ).Trim( ) );

						try
						{
							if (!Directory.Exists( physicalPath ))
							{
								if (SendCommand( ftpSession, 550, "Cannot delete a directory when not exists." )) return;
							}
							else
							{
								// The search covers every subfolder, so one file at any depth
								// blocks RMD. A tree of empty folders passes this check.
								if (Directory.GetFiles( physicalPath, "*", SearchOption.AllDirectories ).Length > 0)
								{
									if (SendCommand( ftpSession, 550, "Cannot delete a directory when have files." )) return;
								}
								else
								{
									// Delete the folder and its empty subfolders
									Directory.Delete( physicalPath, true );
									// The recursive Directory.Delete is only reached when the tree
									// holds no files, so it only removes empty folders.
									if (SendCommand( ftpSession, 250, "RMD command successful." )) return;
								}
							}
						}
						catch (Exception ex)
						{
							if (SendCommand( ftpSession, 550, "RMD command faild." + ex.Message )) return;
						}
					}
				}
				else if (command.StartsWith( "PASV", StringComparison.OrdinalIgnoreCase ))
				{
					// The address advertised for the data connection is the local address the
					// client reached on the control socket.
					IPAddress localIp = ((IPEndPoint)pipe.Socket.LocalEndPoint).Address;
					PasvServer pasvServer = new PasvServer( );
					// Start returns -1 after 20 failed binds.
					int pasvPort = pasvServer.Start( portPasvMin, portPasvMax );
					if (pasvPort < 0)
					{
						pasvServer.Close( );
						if (SendCommand( ftpSession, 502, "Failed to enter passive mode." )) return;
					}
					else
					{
						// Open successfully and send back packets
						string msg = $"Entering Passive Mode ({localIp.ToString( ).Replace( ".", "," )},{BitConverter.GetBytes( pasvPort )[1]},{BitConverter.GetBytes( pasvPort )[0]}).";
						if (SendCommand( ftpSession, 227, msg, pasvServer )) return;
						// Receive the next instruction
						if (ReceiveCommand( ftpSession, out command, pasvServer )) return;
						// Uploads are checked before the 150 reply and the data connection, so a
						// refused STOR closes the listener and goes back to waiting for commands
						// without any transfer.
						if (command.StartsWith( "STOR ", StringComparison.OrdinalIgnoreCase )) // The STOR uploads the specified file, if the target already exists, it will be overwritten silently
						{
							if (downloadOnly)
							{
								if (SendCommand( ftpSession, 550, "the system can download file only.", pasvServer )) return;
								pasvServer?.Close( );
								BeginReceiveAgain( ftpSession );
								return;
							}

							// A refused upload ends the command with a 550 reply, while the
							// session stays logged in.
							if (!ftpSession.CanUpload)
							{
								if (SendCommand( ftpSession, 550, "the account[" + ftpSession.UserName + "] have no STOR permission.", pasvServer )) return;
								pasvServer?.Close( );
								BeginReceiveAgain( ftpSession );
								return;
							}
							// Unlike other commands, the STOR argument is not trimmed here. Each
							// segment is kept as sent when the path is normalized.
							string physicalPath = ftpSession.GetPhysicalFilePath( CurrentDirectory, command.Substring( 5 ) );
							try
							{
								// An existing target is opened for write and closed at once. This
								// tests whether the file can be overwritten before any data is
								// accepted, and the 550 reply is sent if it cannot.
								if (File.Exists( physicalPath ))
								{
									// If the file already exists, it will be overwritten. You need to test whether the file is occupied.
									using (FileStream stream = new FileStream( physicalPath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite )) { LanneliaHelper.ThreadSleep( 20 ); }
								}
							}
							catch
							{
								pasvServer.Close( );
								if (SendCommand( ftpSession, 550, "UnauthorizedAccess failed: could not open file for writing." )) return;
								BeginReceiveAgain( ftpSession );
								return;
							}
						}

						// Sent before waiting for the data connection. Commands other than LIST,
						// MLSD, RETR and STOR also get this reply and then wait for the
						// connection.
						if (SendCommand( ftpSession, 150, "Opening BINARY mode data connection.", pasvServer )) return;

						// Wait for the client to connect, wait up to ten seconds
						DateTime start = DateTime.Now;
						// ClientSocket is set by the accept callback on another thread. It is
						// polled every 10 ms, for 10000 ms at most.
						while (pasvServer.ClientSocket == null)
						{
							LanneliaHelper.ThreadSleep( 10 );
							// If the client never opens the data connection, the session is
							// dropped entirely after the 425 reply.
							if ((DateTime.Now - start).TotalMilliseconds > 10000)
							{
								pasvServer.Close( );
								SendString( pipe, 425, "Can't open data connection." );
								RemoveFtpSession( ftpSession, "Pasv wait client connect timeout: 10000" );
								return;
							}
						}

						// Any argument after LIST or MLSD is ignored. The listing is always of the
						// session's current directory.
						if (command.StartsWith( "LIST", StringComparison.OrdinalIgnoreCase ) || command.StartsWith( "MLSD", StringComparison.OrdinalIgnoreCase ))
						{
							// The LIST and MLSD return to the file list, one begins with LIST and MLSD, the other is not, or the beginning is the same as the distinguished part. This is a common variation of the windows ftp client.
							string physicalPath = ftpSession.GetPhysicalPath( CurrentDirectory );
							try
							{
								// Folders are sent first and files second, one CRLF-terminated
								// line each in the format from GetFileString.
								string[] list = Directory.GetDirectories( physicalPath );
								foreach (string filename in list)
								{
									pasvServer.ClientSocket.Send( ftpSession.Encoding.GetBytes( GetFileString( filename, true ) + "\r\n" ) );
								}
							}
							catch (UnauthorizedAccessException)
							{
								// You do not have permission to access the specified folder
								pasvServer.Close( );
								if (SendCommand( ftpSession, 530, "UnauthorizedAccess failed: " + CurrentDirectory )) return;
								BeginReceiveAgain( ftpSession );
								return;
							}
							catch(Exception ex)
							{
								// Send data exception
								pasvServer.Close( );
								RemoveFtpSession( ftpSession, "Pasv List Directories failed: " + ex.Message );
								return;
							}

							try
							{
								// A failure here happens after the folder lines were already sent,
								// so the client may have received part of the listing before the
								// 530 reply or the drop.
								string[] list = Directory.GetFiles( physicalPath );
								foreach (string filename in list)
								{
									pasvServer.ClientSocket.Send( ftpSession.Encoding.GetBytes( GetFileString( filename, false ) + "\r\n" ) );
								}
							}
							catch (UnauthorizedAccessException)
							{
								// You do not have permission to access the specified folder
								pasvServer.Close( );
								if (SendCommand( ftpSession, 530, "UnauthorizedAccess failed: " + CurrentDirectory )) return;
								BeginReceiveAgain( ftpSession );
								return;
							}
							catch(Exception ex)
							{
								pasvServer.Close( );
								RemoveFtpSession( ftpSession, "Pasv List GetFiles failed: " + ex.Message );
								return;
							}

							// Closing the data connection marks the end of the listing, so it is
							// closed before the 226 reply.
							pasvServer.Close( );
							if (SendCommand( ftpSession, 226, "Transfer complete." )) return;
						}
						else if (command.StartsWith( "RETR ", StringComparison.OrdinalIgnoreCase ))
						{
							// download file
							string physicalPath = ftpSession.GetPhysicalFilePath( CurrentDirectory, command.Substring( 5 ) );
							try
							{
								using FileStream stream = new FileStream( physicalPath, FileMode.Open, FileAccess.Read );
								// The buffer is stored on the PasvServer object, which RETR and
								// STOR both use. Each transfer gets a new 4096-byte array.
								pasvServer.buffer = new byte[4096];
								while (true)
								{
									int len = stream.Read( pasvServer.buffer, 0, pasvServer.buffer.Length );
									// Read returns 0 only at end of file, so a partly filled
									// buffer (for example 1000 bytes) is sent as is and the loop
									// keeps reading.
									if (len <= 0)
									{
										break;
									}
									pasvServer.ClientSocket.Send( pasvServer.buffer, 0, len, SocketFlags.None );
								}
								stream.Dispose( );
							}
							catch (Exception ex)
							{
								pasvServer.Close( );
								RemoveFtpSession( ftpSession, "Pasv download failed: " + ex.Message );
								return;
							}

							pasvServer.Close( );
							if (SendCommand( ftpSession, 226, "Transfer complete." )) return;
						}
						else if (command.StartsWith( "STOR ", StringComparison.OrdinalIgnoreCase ))
						{
							// Upload the specified file, if the target already exists, it will be overwritten silently
							string physicalPath = ftpSession.GetPhysicalFilePath( CurrentDirectory, command.Substring( 5 ) );
							try
							{
								// Missing parent folders in the target path are created, so "STOR
								// a/b/c.txt" works even if "a/b" does not exist yet.
								FileInfo fileInfo = new FileInfo( physicalPath );
								if (!fileInfo.Directory.Exists) fileInfo.Directory.Create( );
								// FileMode.Create truncates an existing file, so an interrupted
								// upload leaves the target shorter than before. The stream is
								// owned by the handler and disposed after the wait loop.
								pasvServer.SaveFileStream = new FileStream( physicalPath, FileMode.Create, FileAccess.Write );
							}
							catch(Exception ex)
							{
								pasvServer.Close( );
								RemoveFtpSession( ftpSession, "pasv upload failed: " + ex.Message );
								return;
							}

							try
							{
								pasvServer.buffer = new byte[4096];
								// Receiving continues in ReceiveFileAsyncCallback, which writes
								// each chunk and re-arms itself until the client closes the data
								// connection.
								pasvServer.ClientSocket.BeginReceive( pasvServer.buffer, 0, pasvServer.buffer.Length, SocketFlags.None, receiveFileAsyncCallback, pasvServer );
							}
							catch (Exception ex)
							{
								pasvServer.Close( );
								RemoveFtpSession( ftpSession, "pasv upload failed: " + ex.Message );
								return;
							}

							// Polls every 20 ms until the receive chain sets IsCompleted. It has
							// no time limit, so it lasts as long as the client keeps the data
							// connection open.
							while (true)
							{
								LanneliaHelper.ThreadSleep( 20 );
								// The second 20 ms pause runs after completion is seen and before
								// the stream is flushed and disposed.
								if (pasvServer.IsCompleted)
								{
									LanneliaHelper.ThreadSleep( 20 );
									break;
								}
							}

							// The stream is flushed and closed here, after the receive chain has
							// stopped, so the file is complete on disk before the 226 or 451
							// reply.
							pasvServer.SaveFileStream.Flush( );
							pasvServer.SaveFileStream.Dispose( );
							pasvServer.Close( );
							// ErrorMessage is only set by the receive chain when a write or
							// receive throws.
							if (pasvServer.ErrorMessage != null)
							{
								// The disk write or the data connection failed, the file is incomplete
								if (SendCommand( ftpSession, 451, "Transfer aborted: " + pasvServer.ErrorMessage )) return;
							}
							else if (SendCommand( ftpSession, 226, "Transfer complete." )) return;
						}
						else
						{
							// Another command arriving after PASV gets 502 only after the client
							// has connected to the data port.
							pasvServer.Close( );
							if (SendCommand( ftpSession, 502, "Command[" + command + "] not implemented for PASV." )) return;
						}

					}
				}
				else
				{
					// Unknown commands get 502, and the session stays open.
					if (SendCommand( ftpSession, 502, "Command not implemented." )) return;
				}

				try
				{
					// Re-arms the zero-byte receive for the next command. Every branch that did
					// not return ends up here.
					ftpSession.Session.Socket.BeginReceive( new byte[0], 0, 0, SocketFlags.None, receiveAsyncCallback, ftpSession );
				}
				catch (Exception ex)
				{
					RemoveFtpSession( ftpSession, "BeginReceiveAgain Ex:" + ex.Message );
				}
			}
		}

		/// <summary>
		/// One step of the upload chain: it completes a read, appends it to SaveFileStream, and
		/// starts the next read into the same buffer.
		/// </summary>
		private void ReceiveFileAsyncCallback( IAsyncResult ar )
		{
			if (ar.AsyncState is PasvServer pasv)
			{
				try
				{
					// The data connection carries only file bytes, and the client closing it marks
					// the end of the upload.
					int receiveCount = pasv.ClientSocket.EndReceive( ar );
					// A count of zero means the client closed the data connection, which ends the
					// upload normally with no error message.
					if (receiveCount == 0)
					{
						pasv.IsCompleted = true;
						return;
					}

					// Only receiveCount bytes are written, because the last read is usually
					// shorter than the 4096-byte buffer.
					pasv.SaveFileStream.Write( pasv.buffer, 0, receiveCount );
					// The next read starts only after this chunk has been written, so two
					// callbacks never use the shared buffer at the same time.
					pasv.ClientSocket.BeginReceive( pasv.buffer, 0, pasv.buffer.Length, SocketFlags.None, receiveFileAsyncCallback, pasv );
				}
				catch (Exception ex)
				{
					// ErrorMessage is set before IsCompleted, so the polling loop already sees the
					// error when it sees completion.
					pasv.ErrorMessage = ex.Message;
					pasv.IsCompleted = true;
					return;
				}
			}
		}

		#endregion


		#region Static Helper

		/// <summary>
		/// Builds one line in a DOS-style directory listing: the last write time, then either
		/// "&lt;DIR&gt;" or the size right-aligned in 21 characters, then the name.
		/// </summary>
		private string GetFileString( string fileName, bool isDir )
		{
			StringBuilder builder = new StringBuilder( );
			if(isDir)
			{
				DirectoryInfo info = new DirectoryInfo( fileName );
				// The tt specifier gives the AM/PM designator of the current culture, with the
				// hour on a 12-hour clock.
				builder.Append( info.LastWriteTime.ToString( "MM-dd-yy  hh:mmtt" ) );
				builder.Append( "       <DIR>          " );
				builder.Append( info.Name );
			}
			else
			{
				FileInfo info = new FileInfo( fileName );
				builder.Append( info.LastWriteTime.ToString( "MM-dd-yy  hh:mmtt" ) );
				// A size of 1234 becomes 17 spaces followed by "1234", so sizes line up in the
				// column.
				builder.Append( info.Length.ToString( ).PadLeft( 21, ' ' ) );
				builder.Append( " " );
				builder.Append( info.Name );
			}
			return builder.ToString( );
		}

		#endregion


		#region Public Method

		/// <summary>
		/// Returns the name of the server with its listening port.
		/// </summary>
		/// <returns>服务器名称及端口字符串</returns>
		public override string ToString( )
		{
			// Used as the log source in every log call of this class, for example "FtpServer[21]".
			return $"FtpServer[{Port}]";
		}

		#endregion
	}

	/// <summary>
	/// Passive-mode data listener. It accepts exactly one client socket, which the command handler
	/// polls through ClientSocket and uses for one listing, download or upload before Close.
	/// </summary>
	internal class PasvServer
	{
		/// <summary>
		/// Transfer buffer shared by RETR and STOR. The upload chain reads into it in the
		/// background.
		/// </summary>
		public byte[] buffer;

		/// <summary>
		/// Gets or sets whether the file transfer has finished
		/// </summary>
		public bool IsCompleted { get; set; } = false;

		/// <summary>
		/// Gets or sets why the file transfer failed, null when it did not fail
		/// </summary>
		public string ErrorMessage { get; set; }

		public PasvServer( )
		{
		}

		// open pasv server
		public int Start( int portMin, int portMax )
		{
			// Up to 20 random ports are tried. If all fail, port stays -1 and the caller replies
			// 502.
			int count = 0;
			while (count < 20)
			{
				try
				{
					// The upper bound is exclusive, so portMax itself is never chosen.
					port = LanneliaHelper.LanneliaRandom.Next( portMin, portMax );
					socket = new Socket( AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp );
					socket.Bind( new IPEndPoint( IPAddress.Any, port ) );
					socket.Listen( 10 );
					// The accept completes on another thread, and the command handler sees it only
					// through ClientSocket.
					socket.BeginAccept( new AsyncCallback( AsyncAcceptCallback ), socket );
				}
				catch
				{
					// The socket that failed to bind or listen is released before the next try,
					// and port is reset so a failure on the last try returns -1.
					NetSupport.CloseSocket( socket );
					port = -1;
					count++;
					continue;
				}
				// Leaves the loop on the first port that binds and starts accepting.
				break;
			}

			return port;
		}

		/// <summary>
		/// Closes both the listener and the accepted client. The listener may already have been
		/// closed by the accept callback.
		/// </summary>
		public void Close( )
		{
			NetSupport.CloseSocket( socket );
			NetSupport.CloseSocket( client );
		}

		/// <summary>
		/// Completes the single accept and then closes the listener, so no second data connection
		/// is accepted on this port.
		/// </summary>
		private void AsyncAcceptCallback( IAsyncResult iar )
		{
			if (iar.AsyncState is Socket server)
			{
				try
				{
					// Assigning client is what ends the polling wait loop in the PASV handler.
					client = server.EndAccept( iar );
				}
				catch (ObjectDisposedException)
				{
					// An accept cancelled by Close throws ObjectDisposedException, and the
					// listener is already closed by then.
					return;
				}
				catch (SocketException )
				{
					// Created event when port closed
				}
				catch (Exception)
				{ }

				// The server closes the listener
				NetSupport.CloseSocket( server );
			}
		}

		/// <summary>
		/// Null until a client connects. The handler treats a non-null value as the data connection
		/// being ready.
		/// </summary>
		public Socket ClientSocket => client;

		/// <summary>
		/// Set by the STOR handler, which also disposes it after the upload completes.
		/// </summary>
		public FileStream SaveFileStream { get; set; }

		private Socket socket;
		private Socket client;
		private int port;
	}
}
