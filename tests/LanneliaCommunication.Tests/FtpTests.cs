/*
 * Runs FtpClient against an FtpServer on loopback. Each test instance gets a fresh server and two
 * temporary folders: the server's root and a local folder for files to upload or receive. The
 * constructor seeds the root with readme.txt ("hello", 5 bytes) and docs/a.txt, and accepts only
 * bob/secret. Client starts the server and points a client at the port it reports. Tests may
 * change server settings before calling Client, and Dispose stops the server and deletes both
 * folders.
 */
using LanneliaCommunication;
using LanneliaCommunication.Enthernet.Ftp;
using Xunit;

namespace LanneliaCommunication.Tests;

/// <summary>FtpClient against FtpServer on loopback, each test with its own folder and port.</summary>
public sealed class FtpTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory( "ftp-srv" ).FullName;
    private readonly string local = Directory.CreateTempSubdirectory( "ftp-cl" ).FullName;
    private readonly FtpServer server = new FtpServer( );

    // Server and client both block pool threads while a transfer waits for its data connection.
    static FtpTests( ) => ThreadPool.SetMinThreads( 16, 16 );

    public FtpTests( )
    {
        server.CurrentDirectory = root;
        // Account rule used by most tests: any other user or password gets code 530 with the text
        // denied. A test may replace it before calling Client.
        server.CheckAccountFunction = ( user, pass, session ) =>
            user == "bob" && pass == "secret" ? OperateResult.CreateSuccessResult( ) : new OperateResult( 530, "denied" );
        Directory.CreateDirectory( Path.Combine( root, "docs" ) );
        File.WriteAllText( Path.Combine( root, "readme.txt" ), "hello" );
        File.WriteAllText( Path.Combine( root, "docs", "a.txt" ), "a" );
    }

    private FtpClient Client( string user = null, string pass = null )
    {
        // Port 0 lets the system pick a free port, which is read back through server.Port on the
        // next line.
        server.ServerStart( 0 );
        FtpClient client = new FtpClient( ) { IpAddress = "127.0.0.1", Port = server.Port, ReceiveTimeOut = 3000 };
        if (user != null) { client.Username = user; client.Password = pass; }
        return client;
    }

    public void Dispose( )
    {
        server.ServerClose( );
        Directory.Delete( root, true );
        Directory.Delete( local, true );
    }

    [Fact]
    public void ListGivesFilesAndDirectories( )
    {
        OperateResult<FtpFileItem[]> list = Client( ).ListFiles( "/" );

        Assert.True( list.IsSuccess, list.Message );
        Assert.Contains( list.Content, m => m.Name == "docs" && m.IsDirectory );
        Assert.Contains( list.Content, m => m.Name == "readme.txt" && !m.IsDirectory && m.Size == 5 );
        // A path without a leading slash is taken from the session's current directory, here the
        // root, so docs lists only a.txt.
        Assert.Equal( "a.txt", Assert.Single( Client( ).ListFiles( "docs" ).Content ).Name );
        Assert.Equal( 550, Client( ).ListFiles( "/nothere" ).ErrorCode );
    }

    [Theory]
    [InlineData( "type=dir;modify=20210720035651;perm=fle; demo", "demo", true, 0L )]
    [InlineData( "modify=20210508065949;perm=adfr;size=247646144;type=file;unique=FD00U4489012; test.bin", "test.bin", false, 247646144L )]
    public void FileItemReadsMlsdFactsInAnyOrder( string line, string name, bool isDirectory, long size )
    {
        // The rows list the MLSD facts in different orders, so the item must find type and size by
        // name. A directory line without a size fact gives 0.
        FtpFileItem item = new FtpFileItem( line );

        Assert.Equal( (name, isDirectory, size), (item.Name, item.IsDirectory, item.Size) );
    }

    [Fact]
    public void UploadThenDownloadGivesSameBytesWithProgress( )
    {
        byte[] data = new byte[20000];
        // A fixed seed makes the 20000 bytes the same on each run.
        new Random( 1 ).NextBytes( data );
        File.WriteAllBytes( Path.Combine( local, "up.bin" ), data );
        FtpClient client = Client( );
        long last = 0;

        OperateResult up = client.UploadFile( Path.Combine( local, "up.bin" ), "/docs/up.bin" );
        // The progress callback keeps only the last done count, which must reach the full 20000
        // bytes.
        OperateResult down = client.DownloadFile( "/docs/up.bin", Path.Combine( local, "down.bin" ), ( done, total ) => last = done );

        Assert.True( up.IsSuccess, up.Message );
        Assert.True( down.IsSuccess, down.Message );
        // The upload is checked on disk under root/docs, so the virtual path /docs/up.bin maps
        // below the server root.
        Assert.Equal( data, File.ReadAllBytes( Path.Combine( root, "docs", "up.bin" ) ) );
        Assert.Equal( data, File.ReadAllBytes( Path.Combine( local, "down.bin" ) ) );
        Assert.Equal( data.Length, last );
    }

    [Theory]
    [InlineData( true )]
    [InlineData( false )]
    public void CancelledTransferIsReportedAsFailure( bool upload )
    {
        File.WriteAllBytes( Path.Combine( local, "big.bin" ), new byte[50000] );
        File.WriteAllBytes( Path.Combine( root, "big.bin" ), new byte[50000] );
        // The token is cancelled before the call and both 50000-byte files exist, so cancellation
        // is the only cause of failure in either direction.
        LanneliaCancelToken cancel = new LanneliaCancelToken( ) { IsCancelled = true };

        OperateResult result = upload ?
            Client( ).UploadFile( Path.Combine( local, "big.bin" ), "/up.bin", null, cancel ) :
            Client( ).DownloadFile( "/big.bin", Path.Combine( local, "down.bin" ), null, cancel );

        Assert.False( result.IsSuccess );
        Assert.Equal( "User Cancelled", result.Message );
    }

    [Fact]
    public void MissingFilesAreRefused( )
    {
        FtpClient client = Client( );

        OperateResult down = client.DownloadFile( "/nothere.txt", Path.Combine( local, "x.txt" ) );
        OperateResult up = client.UploadFile( Path.Combine( local, "nothere.bin" ), "/x.bin" );

        Assert.Equal( 550, down.ErrorCode );
        // The upload's local file is missing, so only failure is checked, not a server code.
        Assert.False( up.IsSuccess );
    }

    [Fact]
    public void EditCommandsChangeTheServerFolder( )
    {
        // The account logs in to /docs; full paths still start at the root.
        server.CheckAccountFunction = ( user, pass, session ) => { session.CurrentDirectory = "/docs"; return OperateResult.CreateSuccessResult( ); };
        Directory.CreateDirectory( Path.Combine( root, "tree", "sub" ) );
        File.WriteAllText( Path.Combine( root, "tree", "sub", "b.txt" ), "b" );
        File.WriteAllText( Path.Combine( local, "up.txt" ), "up" );
        FtpClient client = Client( "bob", "secret" );

        // Although the session starts in /docs, /new and /readme.txt land at the root, as the
        // final listing and the read of root/readme.txt show.
        Assert.True( client.CreateDirectory( "/new" ).IsSuccess );
        Assert.True( client.UploadFile( Path.Combine( local, "up.txt" ), "/readme.txt" ).IsSuccess );
        Assert.Equal( "up", File.ReadAllText( Path.Combine( root, "readme.txt" ) ) );
        Assert.True( client.RenameFile( "/readme.txt", "/readme2.txt" ).IsSuccess );
        Assert.True( client.RenameFile( "/docs/a.txt", "/docs/b.txt" ).IsSuccess );
        // Renaming /docs, the session's own current directory, is allowed.
        Assert.True( client.RenameFolder( "/docs", "/docs2" ).IsSuccess );
        Assert.True( client.DeleteFile( "/readme2.txt" ).IsSuccess );
        // /docs2 still holds b.txt, so deleting it needs the recursive flag. tree holds only the
        // folder sub and is refused the same way.
        Assert.Equal( 550, client.DeleteDirectory( "/docs2" ).ErrorCode );
        Assert.True( client.DeleteDirectory( "/docs2", true ).IsSuccess );
        Assert.Equal( 550, client.DeleteDirectory( "/tree" ).ErrorCode );
        Assert.True( client.DeleteDirectory( "/tree", true ).IsSuccess );

        // After these steps only new remains at the root: readme was renamed and then deleted, and
        // both folders were removed.
        Assert.Equal( new[] { "new" }, Directory.GetFileSystemEntries( root ).Select( Path.GetFileName ) );
    }

    [Theory]
    [InlineData( true, null, null, true )]
    [InlineData( false, null, null, false )]
    [InlineData( false, "bob", "wrong", false )]
    [InlineData( false, "bob", "secret", true )]
    public void LoginFollowsTheAccountCheck( bool anonymous, string user, string pass, bool ok )
    {
        // Rows: anonymous allowed with no credentials succeeds; anonymous off with none, or bob
        // with a wrong password, fails with 530; bob/secret succeeds.
        server.AllowAnonymous = anonymous;

        OperateResult<FtpFileItem[]> list = Client( user, pass ).ListFiles( "/" );

        Assert.Equal( ok, list.IsSuccess );
        if (!ok) Assert.Equal( 530, list.ErrorCode );
    }

    [Fact]
    public void DownloadOnlyRefusesChanges( )
    {
        server.DownloadOnly = true;
        File.WriteAllText( Path.Combine( local, "up.txt" ), "x" );
        FtpClient client = Client( );

        // With DownloadOnly set, each change is refused with 550, while downloading still works
        // and readme.txt is left in place.
        Assert.Equal( 550, client.UploadFile( Path.Combine( local, "up.txt" ), "/up.txt" ).ErrorCode );
        Assert.Equal( 550, client.DeleteFile( "/readme.txt" ).ErrorCode );
        Assert.Equal( 550, client.CreateDirectory( "/new" ).ErrorCode );
        Assert.True( client.DownloadFile( "/readme.txt", Path.Combine( local, "r.txt" ) ).IsSuccess );
        Assert.True( File.Exists( Path.Combine( root, "readme.txt" ) ) );
    }

    [Theory]
    [InlineData( "/", "a.txt", "a.txt" )]
    [InlineData( "/docs", "a.txt", "docs/a.txt" )]
    [InlineData( "/docs", "/a.txt", "a.txt" )]
    [InlineData( "/docs", "../a.txt", "a.txt" )]
    public void SessionMapsVirtualPathsUnderTheBase( string current, string file, string expected )
    {
        FtpSession session = new FtpSession( ) { CurrentDirectory = current };

        // Expected mapping: a relative name joins the current directory (/docs with a.txt gives
        // docs/a.txt), while a leading slash, or ../ from /docs, lands at the root.
        Assert.Equal( Path.Combine( root, expected ), session.GetPhysicalFilePath( root, file ) );
    }
}
