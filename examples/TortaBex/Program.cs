using System;
using System.Collections.Generic;
using TortaBex;

// Prints the FJ500SP command frames for the text lines given, or the parse of a reply.
// Usage: TortaBex.Example.exe [-m 0|1] [--sel TEXT] [--ack REPLY] [--state REPLY] line...
internal static class Program
{
    private static int Main(string[] args)
    {
        var sp = new FJ500SP();
        var lines = new List<string>();
        int mode = 0;
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "-m": mode = int.Parse(args[++i]); break;
                case "--sel": Print("SelMsg", sp.SelMsg(args[++i])); break;
                case "--ack": Console.WriteLine("GetAck: " + sp.GetAck(args[++i])); break;
                case "--state": Console.WriteLine("GetState: " + sp.GetState(args[++i])); break;
                default: lines.Add(args[i]); break;
            }
        }
        if (lines.Count > 0)
        {
            Print("ClearUser", sp.ClearUser());
            Print("SendData", sp.SendData(lines.ToArray(), mode));
            Print("CheckState", sp.CheckState());
        }
        return 0;
    }

    // Frames end in CR; it is shown as <CR> so the frame stays on one line.
    private static void Print(string name, string frame) =>
        Console.WriteLine(name + ": " + frame.Replace("\r", "<CR>"));
}
