// A socat pty pair for the serial tests: A and B are the two link paths. Linked into the test
// projects that talk to a serial stand-in.
using System.Diagnostics;

namespace Tests.Shared;

internal sealed class PtyPair : IDisposable
{
    private readonly Process _socat;

    private PtyPair(string a, string b, Process socat) => (A, B, _socat) = (a, b, socat);

    public string A { get; }
    public string B { get; }

    public static PtyPair Start()
    {
        var stem = Path.Combine(Path.GetTempPath(), $"pty-{Guid.NewGuid():N}");
        var socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={stem}-A pty,raw,echo=0,link={stem}-B")
        {
            RedirectStandardError = true
        })!;
        socat.BeginErrorReadLine();
        var clock = Stopwatch.StartNew();
        while (!(File.Exists(stem + "-A") && File.Exists(stem + "-B")) && clock.ElapsedMilliseconds < 5000) Thread.Sleep(20);
        return new PtyPair(stem + "-A", stem + "-B", socat);
    }

    public void Dispose()
    {
        _socat.Kill();
        _socat.WaitForExit();
        _socat.Dispose();
    }
}
