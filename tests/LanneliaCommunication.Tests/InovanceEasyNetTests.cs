using Devices;
using LanneliaCommunication.Profinet.Inovance;
using Xunit;

// The FTP tests block pool threads while a transfer waits; the stand-ins answer on pool threads.
[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace LanneliaCommunication.Tests;

/// <summary>InovanceEasyNet against the PLC stand-in on 127.0.0.1, one stand-in per test.</summary>
public sealed class InovanceEasyNetTests : IDisposable
{
    private readonly InovanceEasyNetDevice device = new InovanceEasyNetDevice( );
    private readonly InovanceEasyNet plc;

    public InovanceEasyNetTests( ) => plc = new InovanceEasyNet( "127.0.0.1", device.Start( 0 ) );

    public void Dispose( )
    {
        plc.ConnectClose( );
        device.Dispose( );
    }

    [Fact]
    public void WritesAndReadsWords( )
    {
        Assert.True( plc.Write( "D100", new short[] { 1, -2, 300 } ).IsSuccess );

        Assert.Equal( new short[] { 1, -2, 300 }, plc.ReadInt16( "D100", 3 ).Content );
        // D101 holds the -2 written above, which reads back as the raw bytes FE FF, low byte
        // first.
        Assert.Equal( new byte[] { 0xFE, 0xFF }, plc.Read( "D101", 1 ).Content );
    }

    [Fact]
    public void WritesAndReadsBits( )
    {
        Assert.True( plc.Write( "M10", new[] { true, false, true } ).IsSuccess );
        // Setting bit 3 of D400 alone makes the word 8 (1 << 3). The fourth M bit was not written
        // and stays false.
        Assert.True( plc.Write( "D400.3", true ).IsSuccess );

        Assert.Equal( new[] { true, false, true, false }, plc.ReadBool( "M10", 4 ).Content );
        Assert.Equal( (short)8, plc.ReadInt16( "D400" ).Content );
    }

    [Fact]
    public void TypedValuesRoundTrip( )
    {
        Assert.True( plc.Write( "W10", 123456 ).IsSuccess );
        Assert.True( plc.Write( "R20", 3.25f ).IsSuccess );

        Assert.Equal( 123456, plc.ReadInt32( "W10" ).Content );
        Assert.Equal( 3.25f, plc.ReadFloat( "R20" ).Content );
    }

    [Fact]
    public async Task AsyncFormsWriteAndRead( )
    {
        Assert.True( (await plc.WriteAsync( "D5", new short[] { 7, 8 } )).IsSuccess );
        Assert.True( (await plc.WriteAsync( "Y7", new[] { true } )).IsSuccess );
        Assert.True( (await plc.WriteAsync( "D6", new[] { 1.5f } )).IsSuccess );

        Assert.Equal( new short[] { 7 }, (await plc.ReadInt16Async( "D5", 1 )).Content );
        Assert.Equal( new[] { 1.5f }, (await plc.ReadFloatAsync( "D6", 1 )).Content );
        Assert.Equal( new[] { true }, (await plc.ReadBoolAsync( "Y7", 1 )).Content );
        // X7 was never written, so it reads false although Y7 was set true: X and Y are kept
        // apart.
        Assert.Equal( new[] { false }, (await plc.ReadBoolAsync( "X7", 1 )).Content );
    }

    [Fact]
    public void WrongAddressKindIsRefused( )
    {
        Assert.Equal( "Only support W type address", plc.ReadInt16( "Z100" ).Message );
    }

    [Fact]
    public void DeviceErrorReplyGivesItsCode( )
    {
        OperateResult<short[]> read = plc.ReadInt16( "D9000", 1 );

        Assert.False( read.IsSuccess );
        Assert.Equal( 2, read.ErrorCode );
        Assert.True( plc.Write( "D0", (short)1 ).IsSuccess );   // the connection goes on after an error
    }

    [Fact]
    public void EmptyReadIsTooShort( )
    {
        // A zero-length read is refused with this message.
        Assert.Equal( "Received data length is too short", plc.ReadBool( "M0", 0 ).Message );
    }

    [Theory]
    [InlineData( "04 00 01 03", 10000 )]
    [InlineData( "0C 00 01 03 01 00 00 00 0F 00 05 00", 10000 )]
    [InlineData( "0E 00 01 03 01 00 00 00 0F 00 05 00 00 00", 5 )]
    public void ShortOrFailedRepliesAreRefused( string response, int errorCode )
    {
        // The request passed is 22 zero bytes; each row gives a reply in hex and the ErrorCode it
        // must produce.
        OperateResult<byte[]> unpack = plc.UnpackResponseContent( new byte[22], response.ToHexBytes( ) );

        Assert.False( unpack.IsSuccess );
        Assert.Equal( errorCode, unpack.ErrorCode );
    }

    [Theory]
    [InlineData( "D200.8", "88 0C 40 00" )]
    [InlineData( "W1", "10 00 60 00" )]
    [InlineData( "X10", "08 00 00 00" )]
    [InlineData( "Y0", "00 00 08 00" )]
    [InlineData( "S3", "03 00 18 00" )]
    [InlineData( "UW10", "10 00 00 00" )]
    public void AddressesMapToIndexAndArea( string address, string bytes )
    {
        // Each address encodes to four bytes, compared as space-separated hex.
        Assert.Equal( bytes, InovanceEasyNet.AnalysisAddressBytes( address ).Content.ToHexString( ' ' ) );
    }
}
