/*
 * Checks the ASCII frames FJ500SP builds and how it reads replies. Every built frame starts with
 * "~" and ends with a carriage return, and short or wrongly started replies map to "0E".
 */
using TortaBex;
using Xunit;

public class FJ500SPTests
{
    private readonly FJ500SP sp = new FJ500SP();

    [Fact]
    public void FixedCommandsAreFramed()
    {
        Assert.Equal("~03000000FE7D\r", sp.ClearUser());
        Assert.Equal("~04000000FE7C\r", sp.CheckState());
        Assert.Equal("~120002ABFE58\r", sp.SelMsg("AB"));
    }

    [Fact]
    public void SendDataEncodesLinesWithLengthAndChecksum()
    {
        string frame = sp.SendData(new[] { "A区", "Hi" }, 1);
        // Latin as four-digit UTF-16 codes, the ideograph as its two GB2312 bytes, each line closed by 001F.
        Assert.Equal("~01010028" + "00580030" + "0041" + "C7F8" + "001F" + "00580031" + "00480069" + "001F" + "F64D\r", frame);
        // The second argument picks the leading code: 1 gives "~0101" and 0 gives "~0201".
        Assert.StartsWith("~0201", sp.SendData(new[] { "A" }, 0));
    }

    /// <summary>
    /// Well-formed replies give "0F" or "00" as listed, while a reply cut to "~01" or starting with
    /// "x" gives "0E".
    /// </summary>
    [Theory]
    [InlineData("~FF01", "0F")]
    [InlineData("~0100", "00")]
    [InlineData("~01", "0E")]
    [InlineData("x0100", "0E")]
    public void GetAckOutcomes(string reply, string expected) => Assert.Equal(expected, sp.GetAck(reply));

    /// <summary>
    /// Only the full nine-character reply with bits set gives "00". An all-zero state, an
    /// eight-character reply or a "#" start all give "0E".
    /// </summary>
    [Theory]
    [InlineData("~000000110", "00")]
    [InlineData("~000000000", "0E")]
    [InlineData("~00000011", "0E")]
    [InlineData("#000000110", "0E")]
    public void GetStateNeedsAFullReply(string reply, string expected) => Assert.Equal(expected, sp.GetState(reply));
}
