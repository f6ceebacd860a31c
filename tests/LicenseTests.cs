/*
 * Checks LicenseService against a local server from Refusals and against a port with no server,
 * and checks how LiveInternetSlug normalizes names. The server address goes through the
 * PELDEVIK_LICENSE_URL environment variable, set before each service is built; being process-wide,
 * it is shared by both tests.
 */
using System.Net.Http;
using LicenseServer;

namespace Peldevik.Timing.Tests;

public class LicenseTests
{
    private static readonly LicenseResult Refused = new(false, "license_inactive");

    [Fact]
    public async Task TheLicenceServerStandInRefusesEveryCallAndNothingUnlocks()
    {
        await using var server = Refusals.Create([]);
        server.Urls.Add("http://127.0.0.1:0");
        await server.StartAsync();
        Environment.SetEnvironmentVariable("PELDEVIK_LICENSE_URL", server.Urls.First());
        var license = new LicenseService();

        // Every call, sign-in through publishing, gets the same refusal and leaves the service
        // locked and online.
        Assert.Equal(Refused, await license.SignInAsync("piste@example.org", "secret"));
        Assert.Equal(Refused, await license.CreateAccountAsync("piste@example.org", "secret"));
        Assert.Equal(Refused, await license.HeartbeatAsync());
        Assert.Equal(Refused, await license.ReserveLiveSlugAsync("mon-karting"));
        Assert.Equal(Refused, await license.CreateLiveCheckoutAsync("monthly", "mon-karting"));
        Assert.Equal(Refused, await license.PublishLiveAsync(new LiveSnapshot(), new LiveSnapshot(), ["Pos"], "fr", null, null, null, true));
        Assert.False(license.IsUnlocked);
        Assert.False(license.IsOfflineMode);
        Assert.False(license.State.LiveInternetActive);
    }

    [Fact]
    public async Task AnUnreachableServerFailsTheHeartbeatWithoutUnlocking()
    {
        Environment.SetEnvironmentVariable("PELDEVIK_LICENSE_URL", $"http://127.0.0.1:{TestEnvironment.FreePort()}/");
        var license = new LicenseService();

        Assert.Equal(new LicenseResult(false, "server_unreachable"), await license.HeartbeatAsync());
        Assert.False(license.IsUnlocked);
        Assert.False(license.IsOfflineMode);
        // Unlike the heartbeat, sign-in lets the HttpRequestException through instead of returning
        // a result.
        await Assert.ThrowsAsync<HttpRequestException>(() => license.SignInAsync("piste@example.org", "secret"));
    }

    [Fact]
    public void LiveSlugsAreLowerCaseAsciiJoinedByDashesAndCappedAtSixty()
    {
        Assert.Equal("ete-kart-club-n-2", LiveInternetSlug.Normalize("  Été Kart -- Club n°2!"));
        // 59 a's, a dash and more: cut at sixty characters this leaves the a's and the dash, and
        // the trailing dash is dropped, giving 59.
        Assert.Equal(new string('a', 59), LiveInternetSlug.Normalize(new string('a', 59) + "-b" + new string('c', 10)));
        Assert.Equal("", LiveInternetSlug.Normalize(null));

        // While typing, a trailing space becomes a kept trailing dash, a lone separator yields
        // nothing, and the sixty-character cap still applies.
        Assert.Equal("mon-karting-", LiveInternetSlug.NormalizeWhileTyping("Mon karting "));
        Assert.Equal("", LiveInternetSlug.NormalizeWhileTyping("- "));
        Assert.Equal(new string('a', 60), LiveInternetSlug.NormalizeWhileTyping(new string('a', 60) + " "));
    }
}
