/*
 * Fills the placeholders of sample.zpl with "~"-separated values through GetPrintString. Plain
 * text goes into ^FD fields, while a Chinese value is sent as a downloaded ZPL graphic.
 */
using ZPLPrintDLL;
using Xunit;

public class PrintHelperTests
{
    [Fact]
    public void PlainValuesFillPlaceholdersAndSurplusPlaceholdersStay()
    {
        string zpl = new PrintHelper().GetPrintString("sample.zpl", "LOT-42~B7");
        Assert.Contains("^FDLOT-42^FS", zpl);
        Assert.Contains("^FDB7^FS", zpl);
        // Only two values are given, so the third placeholder stays as %%3.
        Assert.Contains("^FD%%3^FS", zpl);
        Assert.DoesNotContain("~DGR", zpl);
    }

    [Fact]
    public void ChineseValueBecomesAGraphicDownload()
    {
        string zpl = new PrintHelper().GetPrintString("sample.zpl", "LOT-42~批次~XYZ");
        Assert.Contains("^LS0\r\n~DGR:2.GRF,", zpl);
        Assert.Contains("^XGR:2.GRF^FS", zpl);
        Assert.Contains("^FDLOT-42^FS", zpl);
        Assert.Contains("^FDXYZ^FS", zpl);
        // A trailing label deletes the graphic with ^ID after use.
        Assert.EndsWith("\r\n^XA^ID2.GRF^FS^XZ", zpl);
        // The graphic's rows carry set bits: the text was drawn.
        string header = zpl.Substring(zpl.IndexOf("~DGR:2.GRF,"));
        // Split on commas, the fourth field of the ~DG header is the hex image data before ^LL.
        Assert.Matches("[1-9A-F]", header.Substring(0, header.IndexOf("^LL")).Split(',')[3]);
    }
}
