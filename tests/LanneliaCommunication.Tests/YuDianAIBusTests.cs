/*
 * Drives YuDianAIBus over a socat pseudo-terminal pair against YuDianAIBusDevice, which answers
 * stations 0 and 1 on the far end. One fixture is shared by every test in the "yudian" collection,
 * so xUnit runs these tests one at a time. The device tables therefore keep values written by
 * earlier tests. Each test gets its own bus from Bus() and checks results, messages and the
 * device's tables.
 */
using Devices;
using Tests.Shared;
using LanneliaCommunication.Instrument.Temperature;
using Xunit;

namespace LanneliaCommunication.Tests;

/// <summary>A socat pty pair with the controller stand-in (stations 0 and 1) on one end.</summary>
public sealed class YuDianFixture : IDisposable
{
    private readonly PtyPair pty = PtyPair.Start( );
    public readonly YuDianAIBusDevice Device = new YuDianAIBusDevice( );

    /// <summary>
    /// The device serves only stations 0 and 1, so an address naming station 5 goes unanswered.
    /// </summary>
    public YuDianFixture( ) => Device.Start( pty.B, 0, 1 );

    public YuDianAIBus Bus( )
    {
        // The 500 receive timeout keeps the unanswered-station test short. Each call returns a new
        // bus on end A, and the device sits on end B.
        YuDianAIBus bus = new YuDianAIBus( ) { ReceiveTimeOut = 500 };
        bus.SerialPortSetting( pty.A );
        return bus;
    }

    public void Dispose( )
    {
        Device.Dispose( );
        pty.Dispose( );
    }
}

[CollectionDefinition( "yudian" )]
public class YuDianCollection : ICollectionFixture<YuDianFixture> { }

[Collection( "yudian" )]
public class YuDianAIBusTests( YuDianFixture fixture )
{
    [Theory]
    [InlineData( "10", 0 )]
    [InlineData( "s=1;10", 1 )]
    public void WritesAndReadsAParameter( string address, int station )
    {
        YuDianAIBus bus = fixture.Bus( );
        try
        {
            Assert.True( bus.Write( address, (short)-123 ).IsSuccess );
            Assert.Equal( -123, bus.ReadInt16( address ).Content );
            Assert.True( bus.Write( address, 45.9 ).IsSuccess );
            // 45.9 is stored as 45, as the table check below shows, so the double reads back as
            // 45.0.
            Assert.Equal( 45.0, bus.ReadDouble( address ).Content );
            // One word comes back as two bytes, low byte first: 45, then 0.
            Assert.Equal( new byte[] { 45, 0 }, bus.Read( address, 1 ).Content );
            // The station in the address picks the device table: "10" goes to station 0 and
            // "s=1;10" to station 1.
            Assert.Equal( 45, fixture.Device.Table( station )[10] );
        }
        finally { bus.Close( ); }
    }

    [Fact]
    public async Task AsyncFormsWriteAndRead( )
    {
        YuDianAIBus bus = fixture.Bus( );
        try
        {
            Assert.True( (await bus.WriteAsync( "s=1;11", (short)77 )).IsSuccess );
            Assert.Equal( 77, (await bus.ReadInt16Async( "s=1;11" )).Content );
            Assert.True( (await bus.WriteAsync( "11", 12.0 )).IsSuccess );
            Assert.Equal( 12.0, (await bus.ReadDoubleAsync( "11" )).Content );
        }
        finally { bus.Close( ); }
    }

    [Theory]
    [InlineData( "x5" )]
    [InlineData( "300" )]
    [InlineData( "s=1;" )]
    public void BadAddressIsRefused( string address )
    {
        OperateResult<short> read = fixture.Bus( ).ReadInt16( address );

        Assert.False( read.IsSuccess );
        Assert.Contains( "Wrong", read.Message );
    }

    [Fact]
    public void WriteMustBeOneWord( )
    {
        // A plain int literal is four bytes, so the write is refused; only a two-byte value
        // passes.
        Assert.Equal( "Value Length Must Be 2 Bytes", fixture.Bus( ).Write( "10", 5 ).Message );
    }

    [Fact]
    public void AStationNobodyAnswersTimesOut( )
    {
        YuDianAIBus bus = fixture.Bus( );
        try
        {
            // Station 5 has no responder, so the read ends on the receive timeout. The next read
            // on the same bus still gets 300 from station 0's parameter 0.
            Assert.Contains( "timeout", bus.ReadInt16( "s=5;0" ).Message );
            Assert.Equal( 300, bus.ReadInt16( "0" ).Content );   // the port works again after the timeout
        }
        finally { bus.Close( ); }
    }
}
