/*
 * Feeds a TimingEngine with passings and checks what each output built on it emits:
 * LocalWebServer's HTTP API, BridgeClient's WebSocket message, EliteBroadcastServer's TCP lines
 * and VeroConnection's serial frames with their acknowledgement status. TimedEngine prepares the
 * shared case, one driver on transponder 000031 completing a 33-second lap. Peers are local
 * (loopback sockets, an in-process web app, a pseudo-terminal) and waits are bounded by Wait.
 */
using System.IO.Ports;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace Peldevik.Timing.Tests;

public class OutputTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Only the transponder and time vary between calls; the other fields are fixed.
    /// </summary>
    private static Passing At(string transponder, DateTimeOffset at) => new("STA", transponder, at, 80, 10, 0, "raw");

    private static async Task<TimingEngine> TimedEngine(string driver)
    {
        var engine = new TimingEngine(new AppSettings { TrackName = "Circuit" });
        engine.Assign("000031", driver, "31", "");
        // The two passings 33 s apart give one lap of 33 000 ms, the best lap the broadcast test
        // expects.
        engine.StartSession("Essais", FinishMode.Temps, TimeSpan.FromHours(1), 10, 1, null, ClassificationMode.BestLap, [], 0, 0, 0);
        var t0 = DateTimeOffset.Now;
        await engine.ProcessAsync(At("000031", t0));
        await engine.ProcessAsync(At("000031", t0.AddSeconds(33)));
        return engine;
    }

    [Fact]
    public async Task WebServerServesStatePlannedSessionsRemoteCommandsAndTheLogo()
    {
        var logo = Path.Combine(Directory.CreateTempSubdirectory().FullName, "logo.png");
        File.WriteAllBytes(logo, [1, 2, 3]);
        var settings = new AppSettings { TrackName = "Circuit", TvLogoPath = logo };
        // Kart 8 is not selected, so the listed session counts one driver, and its passing at t0
        // plus 1 s adds nobody to the standings, which hold only Web Driver.
        var planned = new PlannedSession { Id = Guid.NewGuid(), Name = "Finale", FinishMode = FinishMode.Temps, DurationSeconds = 600, MinimumLapMilliseconds = 20_000 };
        // Entered as "45 21", yet the passing from "004521" is credited to Web Driver in the state
        // checked below.
        planned.Starters.Add(new KartEntry { KartNumber = "7", Transponder = "45 21", DriverName = "Web Driver", Category = "Adulte" });
        planned.Starters.Add(new KartEntry { KartNumber = "8", Transponder = "99", Selected = false });
        settings.PlannedSessions.Add(planned);
        var engine = new TimingEngine(settings);
        var port = TestEnvironment.FreePort();
        await using var web = new LocalWebServer(engine);
        await web.StartAsync(port);
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
        Task<HttpResponseMessage> Command(string action, string id) => http.PostAsJsonAsync("api/remote/command", new { action, sessionId = id });

        var remote = await http.GetFromJsonAsync<JsonElement>("api/remote");
        var listed = remote.GetProperty("sessions").EnumerateArray().Single();
        Assert.Equal(("Finale", 1, false), (listed.GetProperty("name").GetString(), listed.GetProperty("drivers").GetInt32(), remote.GetProperty("sessionRunning").GetBoolean()));

        Assert.True((await Command("start", planned.Id.ToString())).IsSuccessStatusCode);
        Assert.Equal((planned.Id, RaceFlag.Green), (engine.CurrentSession!.Id, engine.CurrentFlag));
        var t0 = DateTimeOffset.Now;
        await engine.ProcessAsync(At("004521", t0));
        await engine.ProcessAsync(At("000099", t0.AddSeconds(1)));
        // 31 s after the first passing, above the 20 s minimum, giving the 31 000 ms best lap
        // asserted below.
        await engine.ProcessAsync(At("004521", t0.AddSeconds(31)));

        var state = await http.GetFromJsonAsync<JsonElement>("api/state");
        Assert.Equal(("Circuit", "Finale", "GREEN"), (state.GetProperty("track").GetString(), state.GetProperty("session").GetString(), state.GetProperty("flag").GetString()));
        var standing = state.GetProperty("standings").EnumerateArray().Single();
        Assert.Equal(("Web Driver", "7", 31_000L), (standing.GetProperty("driver").GetString(), standing.GetProperty("kart").GetString(), standing.GetProperty("bestLapMilliseconds").GetInt64()));
        var daily = await http.GetFromJsonAsync<JsonElement>("api/state?period=jour");
        Assert.Contains(daily.GetProperty("standings").EnumerateArray(), x => x.GetProperty("driver").GetString() == "Web Driver");

        Assert.True((await Command("stop", planned.Id.ToString())).IsSuccessStatusCode);
        Assert.Equal((null, RaceFlag.Red), (engine.CurrentSession, engine.CurrentFlag));
        // Reset empties the session's laps.
        Assert.True((await Command("reset", planned.Id.ToString())).IsSuccessStatusCode);
        Assert.Empty(engine.GetLaps(planned.Id));

        // An id that is not a GUID, a GUID no planned session has, and an unknown action; each
        // gets its status code and an error code in the JSON body.
        var badId = await Command("start", "not-a-guid");
        var unknown = await Command("start", Guid.NewGuid().ToString());
        var badAction = await Command("jump", planned.Id.ToString());
        Assert.Equal((HttpStatusCode.BadRequest, HttpStatusCode.NotFound, HttpStatusCode.BadRequest), (badId.StatusCode, unknown.StatusCode, badAction.StatusCode));
        Assert.Equal(["invalid_session", "session_not_found", "invalid_action"],
            await Task.WhenAll(new[] { badId, unknown, badAction }.Select(async x => (await x.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString()!)));

        // The logo endpoint returns the file's bytes unchanged.
        Assert.Equal([1, 2, 3], await http.GetByteArrayAsync("api/logo"));
    }

    [Fact]
    public async Task BridgeSendsSnapshotsWithItsBearerToken()
    {
        var received = new TaskCompletionSource<(string Authorization, JsonElement Message)>();
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var app = builder.Build();
        app.UseWebSockets();
        // Collects WebSocket frames into one 256 KiB buffer until EndOfMessage, then hands back
        // the Authorization header and a cloned root element, which stays usable apart from the
        // parsed document.
        app.Map("/bridge", async (HttpContext context) =>
        {
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var buffer = new byte[256 * 1024];
            var count = 0;
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), CancellationToken.None);
                count += result.Count;
            }
            while (!result.EndOfMessage);
            received.TrySetResult((context.Request.Headers.Authorization.ToString(), JsonDocument.Parse(buffer.AsMemory(0, count)).RootElement.Clone()));
        });
        await app.StartAsync();
        var engine = await TimedEngine("Bridge Driver");
        await using var bridge = new BridgeClient(engine);

        await bridge.StartAsync(app.Urls.First().Replace("http", "ws") + "/bridge", "secret");
        var (authorization, message) = await received.Task.WaitAsync(Wait);

        Assert.Equal("Bearer secret", authorization);
        Assert.Equal(("timing.snapshot", 1), (message.GetProperty("type").GetString(), message.GetProperty("version").GetInt32()));
        Assert.Equal("Bridge Driver", message.GetProperty("payload").GetProperty("Standings")[0].GetProperty("Driver").GetString());
    }

    [Fact]
    public async Task BroadcastSendsEachClientASnapshotLine()
    {
        var engine = await TimedEngine("Broadcast Driver");
        var port = TestEnvironment.FreePort();
        await using var broadcast = new EliteBroadcastServer(engine);
        await broadcast.StartAsync(port);
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port);
        using var reader = new StreamReader(client.GetStream());

        // The first line the client reads is a JSON snapshot.
        var message = JsonDocument.Parse((await reader.ReadLineAsync().WaitAsync(Wait))!).RootElement;

        Assert.Equal(("timing.snapshot", 1), (message.GetProperty("type").GetString(), message.GetProperty("version").GetInt32()));
        var standing = message.GetProperty("payload").GetProperty("Standings")[0];
        Assert.Equal(("Broadcast Driver", 33_000L), (standing.GetProperty("Driver").GetString(), standing.GetProperty("BestLapMilliseconds").GetInt64()));
    }

    [Fact]
    public async Task VeroDisplayGetsTheLapFrameAndReportsTheAcknowledgementOrItsAbsence()
    {
        using var pty = new PtyPair();
        using var transmitter = new SerialPort(pty.Device, 115200) { ReadTimeout = 10_000 };
        transmitter.Open();
        var engine = await TimedEngine("Vero Driver");
        var vero = new VeroSettings { Enabled = true, Port = pty.Program, Repetitions = 1 };
        vero.Assignments.Add(new VeroAssignment { Kart = "31", ReceiverId = 300 });
        var statuses = Channel.CreateUnbounded<string>();
        await using var connection = new VeroConnection(vero);
        connection.StatusChanged += status => statuses.Writer.TryWrite(status);
        // Hooked after TimedEngine's two passings, so only the passings below build display
        // frames.
        engine.PassingAccepted += passing =>
        {
            var frame = engine.BuildVeroFrame(passing, vero);
            if (frame != null) connection.Enqueue(frame, () => true);
        };
        // A minute ahead, so these passings come after the ones TimedEngine recorded at about now.
        var t0 = DateTimeOffset.Now.AddMinutes(1);

        await engine.ProcessAsync(At("000031", t0));
        // With Repetitions at 1, one 29-byte frame per passing, equal to VeroProtocol.Encode for
        // receiver 300 and the lap just recorded.
        var sent = PtyPair.Read(transmitter, 29);
        Assert.Equal(VeroProtocol.Encode(1, 1, 300, engine.GetPassings()[^1].LapMilliseconds!.Value, 1, 2), sent);
        // The reply is a zero, bytes 1 to 6 of the sent frame and another zero, then the 16-bit
        // sum of those 8 bytes high byte first, and 13: 11 bytes in all.
        byte[] ack = [0, .. sent[1..7], 0];
        var sum = ack.Sum(x => x);
        transmitter.Write([.. ack, (byte)(sum >> 8), (byte)sum, 13], 0, 11);
        Assert.Equal("VERO : émetteur connecté · accusé de réception reçu", await statuses.Reader.ReadAsync().AsTask().WaitAsync(Wait));

        // This second frame gets no reply, so the status reports the missing acknowledgement.
        await engine.ProcessAsync(At("000031", t0.AddSeconds(40)));
        PtyPair.Read(transmitter, 29);
        Assert.StartsWith("VERO : aucune réponse de l’émetteur.", await statuses.Reader.ReadAsync().AsTask().WaitAsync(Wait));

        // A separate connection is disposed after its frame was read off the port; disposal must
        // finish within Wait.
        var stopping = new VeroConnection(vero);
        stopping.Enqueue(sent, () => true);
        PtyPair.Read(transmitter, 29);
        await stopping.DisposeAsync().AsTask().WaitAsync(Wait);
    }
}
