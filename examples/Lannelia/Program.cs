// Example of the LanneliaCommunication library. Each run does one thing and prints what it returns:
//   ftp-server <folder> <port> [user=<name> pass=<password>] [anonymous=false] [download-only]
//   ftp <host> <port> [user=<name> pass=<password>] <command>...
//       list <dir> | download <remote> <local> | upload <local> <remote> | delete <remote>
//       mkdir <dir> | rmdir <dir> | rmdir-all <dir> | rename <old> <new>
//   yudian <serial path> <command>...      read <addr> | readdouble <addr> | write <addr> <short> | writedouble <addr> <value>
//   easynet <host> <port> <command>...     read <addr> <words> | readbool <addr> <n> | readint <addr> | readfloat <addr>
//       write <addr> <short,short,..> | writebool <addr> <true,false,..> | writeint <addr> <int> | writefloat <addr> <float>
// A yudian or easynet command ending in "-async" runs the async form. Addresses take "s=<station>;" on yudian.
using System.Globalization;
using LanneliaCommunication;
using LanneliaCommunication.Enthernet.Ftp;
using LanneliaCommunication.Instrument.Temperature;
using LanneliaCommunication.Profinet.Inovance;

/// <summary>
/// Command-line front end over the LanneliaCommunication FTP, YuDian and Inovance EasyNet classes;
/// each mode consumes its own words and returns a process exit code.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Exit code 2 means a usage or argument problem, 1 means at least one device or FTP operation
    /// reported failure, and 0 means all of them succeeded.
    /// </summary>
    private static int Main( string[] args )
    {
        // Every mode needs at least one word after its name, such as the folder or the host, so
        // fewer than two words is rejected before any dispatch.
        if (args.Length < 2)
        {
            Console.Error.WriteLine( "usage: Lannelia ftp-server|ftp|yudian|easynet ... (see the top of Program.cs)" );
            return 2;
        }
        try
        {
            return args[0] switch
            {
                "ftp-server" => FtpServerMain( args ),
                "ftp"        => FtpClientMain( args ),
                "yudian"     => YuDianMain( args ),
                "easynet"    => EasyNetMain( args ),
                _            => Fail( "unknown mode " + args[0] ),
            };
        }
        catch (Exception ex) when (ex is IndexOutOfRangeException || ex is FormatException)
        {
            // A command missing one of its operands indexes past the end of the array, and a
            // malformed number throws FormatException; both end here with exit code 2, even if
            // earlier commands in the same run already executed, while any other exception
            // propagates.
            return Fail( "bad arguments: " + ex.Message );
        }
    }

    private static int Fail( string text )
    {
        Console.Error.WriteLine( text );
        return 2;
    }

    /// <summary>
    /// Returns the text after the first word of the form name=..., e.g. "user=bob" gives "bob" and
    /// "user=" gives an empty string; null when no word matches.
    /// </summary>
    private static string Option( string[] args, string name ) =>
        args.FirstOrDefault( m => m.StartsWith( name + "=" ) )?.Substring( name.Length + 1 );

    private static int Print( string what, OperateResult result, object content = null )
    {
        // Success prints "ok" plus the optional content; failure prints the library's error code
        // and message.
        Console.WriteLine( result.IsSuccess ? $"{what}: ok{(content == null ? "" : " " + content)}" : $"{what}: failed ({result.ErrorCode}) {result.Message.Trim( )}" );
        // The 0/1 result is meant to be ORed into a running exit code, so one failed command out
        // of several still yields 1.
        return result.IsSuccess ? 0 : 1;
    }

    private static int FtpServerMain( string[] args )
    {
        FtpServer server = new FtpServer( ) { CurrentDirectory = Path.GetFullPath( args[1] ) };
        string user = Option( args, "user" ), pass = Option( args, "pass" );
        // The account check is installed only when a user name is given; it requires both name and
        // password to match exactly and answers with code 530 otherwise.
        if (user != null)
            server.CheckAccountFunction = ( name, password, session ) => name == user && password == pass ?
                OperateResult.CreateSuccessResult( ) : new OperateResult( 530, "wrong user name or password" );
        // Anonymous access stays on unless the word is exactly "anonymous=false"; any other value,
        // or no option at all, allows it.
        server.AllowAnonymous = Option( args, "anonymous" ) != "false";
        server.DownloadOnly   = args.Contains( "download-only" );
        server.ServerStart( int.Parse( args[2] ) );
        Console.WriteLine( $"{server} serving {server.CurrentDirectory} (anonymous {server.AllowAnonymous}, download only {server.DownloadOnly}); Ctrl+C stops it" );

        using ManualResetEventSlim stop = new ManualResetEventSlim( );
        // Setting e.Cancel keeps Ctrl+C from terminating the process, so control returns past Wait
        // and the server is closed before "stopped" is printed.
        Console.CancelKeyPress += ( s, e ) => { e.Cancel = true; stop.Set( ); };
        stop.Wait( );
        server.ServerClose( );
        Console.WriteLine( "stopped" );
        return 0;
    }

    private static int FtpClientMain( string[] args )
    {
        FtpClient client = new FtpClient( ) { IpAddress = args[1], Port = int.Parse( args[2] ) };
        if (Option( args, "user" ) != null) client.Username = Option( args, "user" );
        if (Option( args, "pass" ) != null) client.Password = Option( args, "pass" );
        // Command words start after host and port; user= and pass= options may appear anywhere and
        // are removed, so the remaining words are read strictly in sequence.
        string[] cmd = args.Skip( 3 ).Where( m => !m.StartsWith( "user=" ) && !m.StartsWith( "pass=" ) ).ToArray( );
        Action<long, long> progress = ( done, total ) => Console.WriteLine( $"  progress {done}/{total}" );

        int exit = 0;
        // There is no increment in the header: each case advances i by its verb plus its operand
        // count, e.g. "rename a b" moves it by 3.
        for (int i = 0; i < cmd.Length; )
        {
            switch (cmd[i])
            {
                case "list":
                    OperateResult<FtpFileItem[]> list = client.ListFiles( cmd[i + 1] );
                    exit |= Print( "list " + cmd[i + 1], list, list.IsSuccess ? list.Content.Length + " items" : null );
                    if (list.IsSuccess) foreach (FtpFileItem item in list.Content)
                        Console.WriteLine( $"  {(item.IsDirectory ? "<DIR>" : item.Size.ToString( )),10}  {item.CreateTime:yyyy-MM-dd HH:mm}  {item.Name}" );
                    i += 2; break;
                case "download":
                    exit |= Print( $"download {cmd[i + 1]} -> {cmd[i + 2]}", client.DownloadFile( cmd[i + 1], cmd[i + 2], progress ) ); i += 3; break;
                case "upload":
                    exit |= Print( $"upload {cmd[i + 1]} -> {cmd[i + 2]}", client.UploadFile( cmd[i + 1], cmd[i + 2], progress ) ); i += 3; break;
                case "delete":
                    exit |= Print( "delete " + cmd[i + 1], client.DeleteFile( cmd[i + 1] ) ); i += 2; break;
                case "mkdir":
                    exit |= Print( "mkdir " + cmd[i + 1], client.CreateDirectory( cmd[i + 1] ) ); i += 2; break;
                case "rmdir":
                    exit |= Print( "rmdir " + cmd[i + 1], client.DeleteDirectory( cmd[i + 1] ) ); i += 2; break;
                case "rmdir-all":
                    exit |= Print( "rmdir-all " + cmd[i + 1], client.DeleteDirectory( cmd[i + 1], true ) ); i += 2; break;
                case "rename":
                    exit |= Print( $"rename {cmd[i + 1]} -> {cmd[i + 2]}", client.RenameFile( cmd[i + 1], cmd[i + 2] ) ); i += 3; break;
                default:
                    // An unknown word stops the run at once with exit code 2, dropping the results
                    // gathered so far and skipping later commands.
                    return Fail( "unknown ftp command " + cmd[i] );
            }
        }
        return exit;
    }

    private static int YuDianMain( string[] args )
    {
        YuDianAIBus bus = new YuDianAIBus( );
        // The serial port is always set to 9600 baud; only the port path comes from the command
        // line.
        bus.SerialPortSetting( args[1], 9600 );
        int exit = 0;
        for (int i = 2; i < args.Length; )
        {
            // This is built before the switch, so even an unknown final word with no following
            // operand throws IndexOutOfRangeException and is reported as bad arguments rather than
            // as an unknown command.
            string what = $"{args[i]} {args[i + 1]}";
            switch (args[i])
            {
                case "read":              exit |= Show( what, bus.ReadInt16( args[i + 1] ) ); i += 2; break;
                // The async variants block on Result, so they run the asynchronous code path but
                // behave synchronously here.
                case "read-async":        exit |= Show( what, bus.ReadInt16Async( args[i + 1] ).Result ); i += 2; break;
                case "readdouble":        exit |= Show( what, bus.ReadDouble( args[i + 1] ) ); i += 2; break;
                case "readdouble-async":  exit |= Show( what, bus.ReadDoubleAsync( args[i + 1] ).Result ); i += 2; break;
                // Parsed with the current culture, unlike the double writes; a value outside the
                // short range throws OverflowException, which the catch in Main does not cover.
                case "write":             exit |= Print( what + " " + args[i + 2], bus.Write( args[i + 1], short.Parse( args[i + 2] ) ) ); i += 3; break;
                case "write-async":       exit |= Print( what + " " + args[i + 2], bus.WriteAsync( args[i + 1], short.Parse( args[i + 2] ) ).Result ); i += 3; break;
                case "writedouble":       exit |= Print( what + " " + args[i + 2], bus.Write( args[i + 1], double.Parse( args[i + 2], CultureInfo.InvariantCulture ) ) ); i += 3; break;
                case "writedouble-async": exit |= Print( what + " " + args[i + 2], bus.WriteAsync( args[i + 1], double.Parse( args[i + 2], CultureInfo.InvariantCulture ) ).Result ); i += 3; break;
                default: return Fail( "unknown yudian command " + args[i] );
            }
        }
        // Reached only when the loop consumed every word; an early return or an exception skips
        // this call.
        bus.Close( );
        return exit;
    }

    private static int EasyNetMain( string[] args )
    {
        InovanceEasyNet plc = new InovanceEasyNet( args[1], int.Parse( args[2] ) );
        int exit = 0;
        for (int i = 3; i < args.Length; )
        {
            string what = $"{args[i]} {args[i + 1]}";
            // Empty when the third operand is missing, so a read that needs a count then fails in
            // ushort.Parse with FormatException rather than with an index error.
            string value = i + 2 < args.Length ? args[i + 2] : "";
            switch (args[i])
            {
                // Reads the given number of 16-bit words, e.g. "read ADDR 3" returns three shorts
                // printed space-separated.
                case "read":           exit |= Show( what + " " + value, plc.ReadInt16( args[i + 1], ushort.Parse( value ) ) ); i += 3; break;
                case "read-async":     exit |= Show( what + " " + value, plc.ReadInt16Async( args[i + 1], ushort.Parse( value ) ).Result ); i += 3; break;
                case "readbool":       exit |= Show( what + " " + value, plc.ReadBool( args[i + 1], ushort.Parse( value ) ) ); i += 3; break;
                case "readbool-async": exit |= Show( what + " " + value, plc.ReadBoolAsync( args[i + 1], ushort.Parse( value ) ).Result ); i += 3; break;
                // Int32 and float reads take only an address, so the loop advances by two and any
                // following word is taken as the next command.
                case "readint":        exit |= Show( what, plc.ReadInt32( args[i + 1] ) ); i += 2; break;
                case "readfloat":      exit |= Show( what, plc.ReadFloat( args[i + 1] ) ); i += 2; break;
                // The value is a comma list without spaces, e.g. "1,-2,3" becomes a three-element
                // short array.
                case "write":          exit |= Print( what + " " + value, plc.Write( args[i + 1], value.Split( ',' ).Select( short.Parse ).ToArray( ) ) ); i += 3; break;
                case "write-async":    exit |= Print( what + " " + value, plc.WriteAsync( args[i + 1], value.Split( ',' ).Select( short.Parse ).ToArray( ) ).Result ); i += 3; break;
                // bool.Parse accepts only true or false, in any letter case, e.g. "true,False".
                case "writebool":      exit |= Print( what + " " + value, plc.Write( args[i + 1], value.Split( ',' ).Select( bool.Parse ).ToArray( ) ) ); i += 3; break;
                case "writebool-async":exit |= Print( what + " " + value, plc.WriteAsync( args[i + 1], value.Split( ',' ).Select( bool.Parse ).ToArray( ) ).Result ); i += 3; break;
                case "writeint":       exit |= Print( what + " " + value, plc.Write( args[i + 1], int.Parse( value ) ) ); i += 3; break;
                case "writefloat":     exit |= Print( what + " " + value, plc.Write( args[i + 1], float.Parse( value, CultureInfo.InvariantCulture ) ) ); i += 3; break;
                default: return Fail( "unknown easynet command " + args[i] );
            }
        }
        plc.ConnectClose( );
        return exit;
    }

    /// <summary>
    /// Collection contents such as a short array print as their elements joined by spaces, e.g. "1
    /// 2 3"; a scalar prints through its own ToString, and a failed read passes no content.
    /// </summary>
    private static int Show<T>( string what, OperateResult<T> result ) =>
        Print( what, result, result.IsSuccess ? (result.Content is System.Collections.IEnumerable e ? string.Join( " ", e.Cast<object>( ) ) : result.Content) : null );
}
