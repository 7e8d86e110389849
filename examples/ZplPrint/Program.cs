using System;
using ZPLPrintDLL;

// Fills a ZPL template's %%N placeholders from a '~'-separated value string and prints the ZPL.
// Usage: ZplPrint.Example.exe <template.zpl> "<value1~value2~...>"
internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: ZplPrint.Example.exe <template.zpl> \"<value1~value2~...>\"");
            return 2;
        }
        Console.WriteLine(new PrintHelper().GetPrintString(args[0], args[1]));
        return 0;
    }
}
