/*
 * Drives DecoderManager end to end against loopback peers playing the decoder: a UDP socket, a
 * serial pseudo-terminal, TCP listeners the manager dials, and an in-process gRPC server. Each
 * test starts the manager with settings from Stopwatch, awaits the passing it raises through
 * PassingReceived (collected by Manager, or fed straight to a TimingEngine), then checks the bytes
 * the manager writes back. Every wait is bounded by Wait, so a missing reply fails after ten
 * seconds instead of hanging.
 */
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Channels;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using RaceResult.Ubidium;

namespace Peldevik.Timing.Tests;

public class DecoderTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Buffers each raised passing in an unbounded channel, so a test can await the next one with a
    /// timeout.
    /// </summary>
    private static (DecoderManager Manager, ChannelReader<Passing> Passings) Manager()
    {
        var manager = new DecoderManager();
        var passings = Channel.CreateUnbounded<Passing>();
        manager.PassingReceived += passing => { passings.Writer.TryWrite(passing); return Task.CompletedTask; };
        return (manager, passings.Reader);
    }

    private static StopwatchSettings Stopwatch(int number, ConnectionKind kind, int remotePort = 0, int localPort = 0, string serialPort = "") =>
        new() { Number = number, Enabled = true, Connection = kind, IpAddress = "127.0.0.1", RemotePort = remotePort, LocalPort = localPort, SerialPort = serialPort };

    /// <summary>
    /// Port 0 lets the system pick a free port, read back from LocalEndpoint after Start.
    /// </summary>
    private static TcpListener Listen(out int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        return listener;
    }

    [Fact]
    public async Task StandardDecoderOverUdpReachesTheEngineAndIsAcknowledgedWhileAFailingStopwatchWarns()
    {
        using var decoder = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        int localPort;
        // A throwaway socket bound to port 0 and disposed at once yields a port number to give the
        // manager as its local UDP port.
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) localPort = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        var engine = new TimingEngine(new AppSettings());
        await using var manager = new DecoderManager();
        manager.PassingReceived += engine.ProcessAsync;

        // Stopwatch 1 dials a port from TestEnvironment.FreePort where this test opens no
        // listener, so the start returns exactly one warning for it while stopwatch 3 still
        // connects and is the only key in Connections.
        var warnings = await manager.StartAsync([
            Stopwatch(1, ConnectionKind.MyWerTcp, TestEnvironment.FreePort()),
            Stopwatch(3, ConnectionKind.Udp, ((IPEndPoint)decoder.Client.LocalEndPoint!).Port, localPort)]);

        Assert.StartsWith("Chronomètre 1:", Assert.Single(warnings));
        Assert.Equal([3], manager.Connections.Keys);
        // The manager speaks first with DecoderProtocol.Start; the reply goes back to that
        // datagram's source endpoint, the manager's socket.
        var start = await decoder.ReceiveAsync().WaitAsync(Wait);
        Assert.Equal(DecoderProtocol.Start, start.Buffer);
        // A simulated line ended by CR LF; transponder "4521" is expected back from the engine as
        // "004521", padded to six characters.
        await decoder.SendAsync(Encoding.ASCII.GetBytes(DecoderProtocol.BuildSimulated("4521", DateTimeOffset.Now) + "\r\n"), start.RemoteEndPoint);
        Assert.Equal(DecoderProtocol.Ack, (await decoder.ReceiveAsync().WaitAsync(Wait)).Buffer);
        var reception = Assert.Single(engine.GetPassings());
        Assert.Equal(("004521", 3), (reception.Passing.Transponder, reception.Passing.StopwatchNumber));
    }

    [Fact]
    public async Task StandardDecoderOverASerialPortIsAcknowledged()
    {
        using var pty = new PtyPair();
        using var decoder = new SerialPort(pty.Device, 19200) { ReadTimeout = 10_000 };
        decoder.Open();
        var (manager, passings) = Manager();
        await using (manager)
        {
            Assert.Empty(await manager.StartAsync([Stopwatch(2, ConnectionKind.Serial, serialPort: pty.Program)]));

            Assert.Equal(DecoderProtocol.Start, PtyPair.Read(decoder, 2));
            // Transponder "77" is expected as "000077" on stopwatch 2, and the Ack is read off the
            // port only after the passing arrives.
            decoder.Write(DecoderProtocol.BuildSimulated("77", DateTimeOffset.Now) + "\r\n");
            var passing = await passings.ReadAsync().AsTask().WaitAsync(Wait);
            Assert.Equal(("000077", 2), (passing.Transponder, passing.StopwatchNumber));
            Assert.Equal(DecoderProtocol.Ack, PtyPair.Read(decoder, 2));
        }
    }

    [Fact]
    public async Task MyWerOverTcpGivesPassingsClockRepliesManualTestsAndSetsTheClock()
    {
        using var listener = Listen(out var port);
        var (manager, passings) = Manager();
        await using (manager)
        {
            await manager.StartAsync([Stopwatch(4, ConnectionKind.MyWerTcp, port)]);
            using var reader = await listener.AcceptTcpClientAsync().WaitAsync(Wait);
            var stream = reader.GetStream();
            var connection = manager.Connections[4];
            var clocks = Channel.CreateUnbounded<(byte, DateTime)>();
            // Clock replies and manual-test passings arrive through events on the connection, not
            // through PassingReceived.
            connection.MyWerClockReceived += (readerId, time, _) => clocks.Writer.TryWrite((readerId, time));
            var manual = new TaskCompletionSource<Passing>();
            connection.MyWerManualTestReceived += (passing, _) => manual.TrySetResult(passing);
            var at = new DateTime(2026, 5, 3, 14, 7, 9, 321, DateTimeKind.Local);
            var clock = MyWerProtocol.WrapEthernet(MyWerFrames.Clock(at, readerId: 2));

            // CR LF and "noise" come before the first frame, and only the first nine characters of
            // the clock frame follow it, so the passing is parsed past junk while the clock waits,
            // incomplete, for the rest.
            await Send(stream, "\r\nnoise" + MyWerProtocol.WrapEthernet(MyWerFrames.Passing(4521, at)) + clock[..9]);
            var passing = await passings.ReadAsync().AsTask().WaitAsync(Wait);
            Assert.Equal(("MCI330-1", "004521", 4), (passing.Loop, passing.Transponder, passing.StopwatchNumber));
            await Send(stream, clock[9..]);
            // The clock event fires once the second half arrives, carrying reader id 2 and the
            // same local time.
            Assert.Equal(((byte)2, at), await clocks.Reader.ReadAsync().AsTask().WaitAsync(Wait));

            await connection.RequestMyWerManualTestAsync();
            // The manual-test request and the clock-set command are expected with reader id 2, the
            // id the clock frame carried.
            Assert.Equal(MyWerProtocol.BuildManualPassing(2), await ReadFrame(stream));
            await Send(stream, MyWerProtocol.WrapEthernet(MyWerFrames.Passing(3, at, readerId: 2)));
            Assert.Equal("000003", (await manual.Task.WaitAsync(Wait)).Transponder);
            // The manual-test reply reaches MyWerManualTestReceived and nothing extra reaches the
            // passing channel.
            Assert.False(passings.TryRead(out _));

            await connection.SetMyWerClockAsync(at);
            Assert.Equal(MyWerProtocol.BuildClockSet(at, 2), await ReadFrame(stream));
        }
    }

    private static Task Send(NetworkStream stream, string text) => stream.WriteAsync(Encoding.ASCII.GetBytes(text)).AsTask();

    /// <summary>
    /// Appends ASCII chunks until MyWerProtocol.TryTakeFrame yields a whole frame, then strips its
    /// Ethernet wrapping so it compares with the built frames; each read is bounded by Wait.
    /// </summary>
    private static async Task<byte[]> ReadFrame(NetworkStream stream)
    {
        var text = new StringBuilder();
        var chunk = new byte[256];
        string frame;
        while (!MyWerProtocol.TryTakeFrame(text, out frame))
            text.Append(Encoding.ASCII.GetString(chunk, 0, await stream.ReadAsync(chunk).AsTask().WaitAsync(Wait)));
        return MyWerProtocol.StripEthernet(frame);
    }

    [Fact]
    public async Task MylapsP3OverTcpIsConvertedThroughTheAmmcLibrary()
    {
        using var listener = Listen(out var port);
        var (manager, passings) = Manager();
        await using (manager)
        {
            Assert.Empty(await manager.StartAsync([Stopwatch(5, ConnectionKind.MylapsP3Tcp, port)]));
            using var decoder = await listener.AcceptTcpClientAsync().WaitAsync(Wait);
            var at = new DateTimeOffset(2026, 5, 3, 12, 0, 1, 500, TimeSpan.Zero);
            var record = new List<byte> { 0x02, 0x21, 0x00, 0x00, 0x00, 0x00, 0x00, 0x01, 0x00, 0x03, 0x04 };
            record.AddRange(BitConverter.GetBytes(0x008E0102u));
            // The time goes in as microseconds since the Unix epoch (milliseconds times 1000), so
            // Timestamp must come back equal to at.
            record.AddRange([0x04, 0x08, .. BitConverter.GetBytes((ulong)at.ToUnixTimeMilliseconds() * 1000)]);
            record.AddRange([0x05, 0x02, 0x40, 0x00, 0x06, 0x02, 0x0C, 0x00, 0x08, 0x02, 0x01, 0x00]);
            // Framed as 0x01 0x8F 0x8E, the escaped record, then 0x8F; a record byte from 0x8D to
            // 0x8F becomes 0x8D and the byte plus 0x20, so on a little-endian machine the 0x8E of
            // the appended uint goes out as 0x8D 0xAE.
            byte[] frame = [0x01, 0x8F, 0x8E, .. record.SelectMany(x => x is >= 0x8D and <= 0x8F ? new[] { (byte)0x8D, (byte)(x + 0x20) } : [x]), 0x8F];

            await decoder.GetStream().WriteAsync(frame);
            var passing = await passings.ReadAsync().AsTask().WaitAsync(Wait);

            Assert.Equal(("STA", "9306370", at, 64, 12, 3, 5),
                (passing.Loop, passing.Transponder, passing.Timestamp, passing.Power, passing.Hits, passing.Battery, passing.StopwatchNumber));
        }
    }

    [Fact]
    public async Task UbidiumReaderStreamsAPassingGetsItsAcknowledgementAndReportsErrors()
    {
        var at = new DateTimeOffset(2026, 5, 3, 12, 0, 1, 250, TimeSpan.Zero);
        var reader = new Reader(at);
        // Kestrel binds loopback port 0, HTTP/2 only, over TLS with a throwaway certificate; the
        // bound URL is read from app.Urls after StartAsync.
        var builder = WebApplication.CreateSlimBuilder();
        builder.Services.AddGrpc();
        // The test's own Reader is registered as a singleton, so the instance gRPC serves is the
        // one whose Acknowledged the test awaits.
        builder.Services.AddSingleton(reader);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0, listen =>
        {
            listen.Protocols = HttpProtocols.Http2;
            listen.UseHttps(SelfSignedCertificate());
        }));
        await using var app = builder.Build();
        app.MapGrpcService<Reader>();
        await app.StartAsync();
        var (manager, passings) = Manager();
        var statuses = Channel.CreateUnbounded<string>();
        manager.StatusChanged += (_, status) => statuses.Writer.TryWrite(status);
        await using (manager)
        {
            Assert.Empty(await manager.StartAsync([Stopwatch(6, ConnectionKind.UbidiumGrpc, new Uri(app.Urls.First()).Port)]));

            var passing = await passings.ReadAsync().AsTask().WaitAsync(Wait);
            Assert.Equal(("STA", "T-12", at, -61, 9, 2, 6),
                (passing.Loop, passing.Transponder, passing.Timestamp, passing.Power, passing.Hits, passing.Battery, passing.StopwatchNumber));
            Assert.Equal(77ul, await reader.Acknowledged.Task.WaitAsync(Wait));
            string status;
            // Other status messages may come first and are skipped until the Ubidium error
            // appears.
            do status = await statuses.Reader.ReadAsync().AsTask().WaitAsync(Wait);
            while (!status.StartsWith("Erreur Ubidium"));
            Assert.Equal("Erreur Ubidium 7: antenne", status);
        }
    }

    /// <summary>
    /// Valid from a day before to a day after now; the PFX export and LoadPkcs12 give a certificate
    /// that outlives the key and certificate disposed on return.
    /// </summary>
    private static X509Certificate2 SelfSignedCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }

    /// <summary>A reader on loopback: one passing, then an error once it is acknowledged.</summary>
    private sealed class Reader(DateTimeOffset at) : TimingSystem.TimingSystemBase
    {
        public TaskCompletionSource<ulong> Acknowledged { get; } = new();

        public override Task<CmdPing> Ping(CmdPing request, ServerCallContext context) => Task.FromResult(new CmdPing());

        /// <summary>
        /// Ends at once unless the first request is a Get; after the passing with Id 77 it takes
        /// one more request as the acknowledgement, writes an error, then reads until the client
        /// closes so the stream stays open while the error is read.
        /// </summary>
        public override async Task OpenPassingStream(IAsyncStreamReader<PassingRequest> requests, IServerStreamWriter<PassingResponse> responses, ServerCallContext context)
        {
            if (!await requests.MoveNext() || requests.Current.RequestCase != PassingRequest.RequestOneofCase.Get) return;
            await responses.WriteAsync(new PassingResponse { Passing = new RaceResult.Ubidium.Passing {
                Id = 77, Rssi = -61, Hits = 9, Time = new PassingTime { Utc = Timestamp.FromDateTimeOffset(at) },
                Transponder = new Transponder { Id = "T-12", Active = new ActiveTransponder { Battery = 2 } } } });
            if (await requests.MoveNext()) Acknowledged.TrySetResult(requests.Current.Ack.Id);
            await responses.WriteAsync(new PassingResponse { Error = new Error { Code = 7, Message = "antenne" } });
            while (await requests.MoveNext()) { }
        }
    }
}
