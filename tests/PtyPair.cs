/*
 * Pairs two linked pseudo-terminals from a socat child process: the program under test opens one
 * path, the test the other, and Dispose kills socat.
 */
using System.Diagnostics;
using System.IO.Ports;

namespace Peldevik.Timing.Tests;

/// <summary>Two linked pseudo-terminals from socat: the program opens one end, the test the other.</summary>
internal sealed class PtyPair : IDisposable
{
    private readonly Process _socat;

    public PtyPair()
    {
        var folder = Directory.CreateTempSubdirectory("pty-").FullName;
        Program = Path.Combine(folder, "program");
        Device = Path.Combine(folder, "device");
        _socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={Program} pty,raw,echo=0,link={Device}"))!;
        // The wait stops after five seconds even if a link is missing; the constructor does not
        // throw.
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!(File.Exists(Program) && File.Exists(Device)) && DateTime.UtcNow < deadline) Thread.Sleep(20);
    }

    public string Program { get; }
    public string Device { get; }

    /// <summary>Reads exactly count bytes from the test's end.</summary>
    public static byte[] Read(SerialPort port, int count)
    {
        var bytes = new byte[count];
        // Read can return fewer bytes than asked, so the offset advances until count bytes arrive.
        for (var read = 0; read < count;) read += port.Read(bytes, read, count - read);
        return bytes;
    }

    public void Dispose()
    {
        _socat.Kill();
        _socat.Dispose();
    }
}
