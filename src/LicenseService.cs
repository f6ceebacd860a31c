/*
 * Talks to the licence server through one PostAsync, which posts JSON and folds each answer into
 * the shared LicenseState, the private token and the authorization time. Sign-in and account
 * creation save the token and email to license.json after an ok answer. The constructor reads them
 * back, so a later HeartbeatAsync can ask again without a password. IsUnlocked combines the last
 * account answer's time with the unreachable flag, which a heartbeat network failure sets and any
 * completed post clears. The live calls send the token but leave the authorization as it was.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace Peldevik.Timing;

public sealed record LicenseResult(bool Ok, string? Error = null, string? Url = null);

public sealed class LicenseState
{
    public string Email { get; set; } = "";
    public bool LiveInternetActive { get; set; }
    public string LiveInternetSlug { get; set; } = "";
}

/// <summary>
/// The station's account and licence, held by the licence server (JSON over HTTPS; the variable
/// PELDEVIK_LICENSE_URL replaces its address). Only the server's answer unlocks: the session token
/// kept beside settings.json lets the next start's heartbeat ask again and unlocks nothing by
/// itself. When the server can't be reached, an authorization it gave within the last 24 hours of
/// this run still holds (offline mode).
/// </summary>
public sealed class LicenseService
{
    private const string ServerUrl = "https://license.example/timecontrol/api/";
    private static readonly TimeSpan OfflineAllowance = TimeSpan.FromHours(24);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Web defaults read names case-insensitively and write them in camel case, so "licenseActive"
    /// in an answer fills LicenseActive.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly Uri _server;
    private string _token = "";
    private DateTimeOffset? _authorizedAt;
    private bool _unreachable;

    public LicenseService()
    {
        var url = Environment.GetEnvironmentVariable("PELDEVIK_LICENSE_URL");
        _server = new Uri((string.IsNullOrWhiteSpace(url) ? ServerUrl : url).TrimEnd('/') + "/");
        // A missing, unreadable or malformed license.json leaves token and email empty instead of
        // failing construction. The file uses default options, not Json, so its property names are
        // Token and Email, as written in AccountAsync.
        try
        {
            var saved = File.Exists(TokenPath) ? JsonSerializer.Deserialize<SavedAccount>(File.ReadAllText(TokenPath)) : null;
            _token = saved?.Token ?? "";
            State.Email = saved?.Email ?? "";
        }
        catch { }
    }

    public LicenseState State { get; } = new();
    /// <summary>
    /// Worked case: if authorized at 09:00 UTC and the server became unreachable afterwards, this
    /// stays true until 09:00 the next day, then turns false. Without any authorization it is false
    /// whatever the network does.
    /// </summary>
    public bool IsUnlocked => _authorizedAt is { } at && (!_unreachable || DateTimeOffset.UtcNow - at < OfflineAllowance);
    public bool IsOfflineMode => _unreachable && IsUnlocked;

    public Task<LicenseResult> SignInAsync(string email, string password) => AccountAsync("signin", email, password);

    public Task<LicenseResult> CreateAccountAsync(string email, string password) => AccountAsync("register", email, password);

    /// <summary>Never throws: an unreachable server gives "server_unreachable" and offline mode.</summary>
    public async Task<LicenseResult> HeartbeatAsync()
    {
        try
        {
            // Passing true lets the heartbeat's answer replace the authorization time, both
            // renewing and revoking it.
            return await PostAsync("heartbeat", new { token = _token, machine = Environment.MachineName }, true);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException)
        {
            // The authorization time is left untouched, so the offline allowance keeps counting
            // from the last answer that granted it.
            _unreachable = true;
            return new LicenseResult(false, "server_unreachable");
        }
    }

    /// <summary>Frees this station's seat on the server and forgets the account here.</summary>
    public async Task SignOutAsync()
    {
        // Network and parse errors are ignored so that the local account is forgotten even when
        // the server can't be told.
        try { await PostAsync("signout", new { token = _token, machine = Environment.MachineName }, true); }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException) { }
        _token = "";
        _authorizedAt = null;
        State.Email = "";
        State.LiveInternetActive = false;
        State.LiveInternetSlug = "";
        File.Delete(TokenPath);
    }

    /// <summary>
    /// The live calls pass false, so they never change the authorization, but an ok answer still
    /// updates the token and State from its fields.
    /// </summary>
    public Task<LicenseResult> PublishLiveAsync(LiveSnapshot live, LiveSnapshot daily, string[] labels, string language,
        string? logoMime, string? logoHash, string? logoBase64, bool clearLogo) =>
        PostAsync("live/publish", new { token = _token, live, daily, labels, language, logoMime, logoHash, logoBase64, clearLogo }, false);

    public Task<LicenseResult> CreateLiveCheckoutAsync(string plan, string slug) =>
        PostAsync("live/checkout", new { token = _token, plan, slug }, false);

    public Task<LicenseResult> ReserveLiveSlugAsync(string slug) =>
        PostAsync("live/slug", new { token = _token, slug }, false);

    private static string TokenPath => Path.Combine(SettingsStore.DirectoryPath, "license.json");

    private async Task<LicenseResult> AccountAsync(string action, string email, string password)
    {
        // The account is saved whenever the server answers ok, even with the licence inactive. By
        // then PostAsync has already put the answer's token and email into _token and State.Email,
        // which is why the write comes after it.
        var result = await PostAsync(action, new { email, password, machine = Environment.MachineName }, true);
        if (result.Ok)
        {
            Directory.CreateDirectory(SettingsStore.DirectoryPath);
            File.WriteAllText(TokenPath, JsonSerializer.Serialize(new SavedAccount(_token, State.Email)));
        }
        return result;
    }

    /// <summary>
    /// Account answers (sign-in, new account, heartbeat) set the licence: unlocked only when the
    /// server says it is active.
    /// </summary>
    private async Task<LicenseResult> PostAsync(string action, object body, bool accountAnswer)
    {
        // The status code is not checked: any response whose body parses as an Answer is used, a
        // JSON null becomes a refusal, and network, timeout or parse failures propagate to the
        // caller.
        using var response = await Http.PostAsJsonAsync(new Uri(_server, action), body, Json);
        var answer = await response.Content.ReadFromJsonAsync<Answer>(Json) ?? new Answer();
        _unreachable = false;
        // Any account answer other than ok with licenseActive true clears the authorization. For
        // example, ok with licenseActive missing or false locks a station that was unlocked.
        if (accountAnswer) _authorizedAt = answer.Ok && answer.LicenseActive == true ? DateTimeOffset.UtcNow : null;
        if (answer.Ok)
        {
            // Fields the answer leaves out keep their current values; only an ok answer changes
            // them.
            _token = answer.Token ?? _token;
            State.Email = answer.Email ?? State.Email;
            State.LiveInternetActive = answer.LiveInternetActive ?? State.LiveInternetActive;
            State.LiveInternetSlug = answer.LiveInternetSlug ?? State.LiveInternetSlug;
        }
        return new LicenseResult(answer.Ok, answer.Error, answer.Url);
    }

    private sealed record SavedAccount(string Token, string Email);

    private sealed class Answer
    {
        public bool Ok { get; set; }
        public string? Error { get; set; }
        public string? Url { get; set; }
        public string? Token { get; set; }
        public string? Email { get; set; }
        public bool? LicenseActive { get; set; }
        public bool? LiveInternetActive { get; set; }
        public string? LiveInternetSlug { get; set; }
    }
}
