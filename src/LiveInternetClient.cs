/*
 * Publishes the timing engine's live standings to a remote service about once a second while the
 * license reports the live option active, and gives a window for choosing, buying and opening the
 * public link. StartAsync launches one background loop and DisposeAsync cancels and awaits it.
 * Each pass sends the license service two snapshots, localized labels and, when it changed, a
 * logo, then reports results through a throttled StatusChanged event. The slug helper reduces free
 * text to lowercase ASCII letters, digits and single hyphens of at most 60 characters. The window
 * applies it on every keystroke and before reserving, paying or opening.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Peldevik.Timing;

internal sealed class LiveInternetPublisher : IAsyncDisposable
{
    private readonly TimingEngine _engine;
    private readonly LicenseService _license;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    /// <summary>
    /// Raised with a message and a success flag from the background loop, not the UI thread, and
    /// throttled by Report.
    /// </summary>
    public event Action<string,bool>? StatusChanged;
    /// <summary>
    /// Set once a logo clear succeeds, so the clear is not resent every second while no logo is
    /// configured.
    /// </summary>
    private bool _logoClearSent;
    /// <summary>
    /// Hash of the last logo the server accepted, or empty, so unchanged logo bytes are not
    /// uploaded again.
    /// </summary>
    private string _uploadedLogoHash="";
    private string _lastStatus="";
    private DateTime _lastStatusAt=DateTime.MinValue;
    public LiveInternetPublisher(TimingEngine engine,LicenseService license){ _engine=engine; _license=license; }
    public Task StartAsync()
    {
        // A second call is a no-op while the loop exists; after DisposeAsync resets the fields, it
        // can start again.
        if(_loop is not null) return Task.CompletedTask;
        _cts=new CancellationTokenSource();
        _loop=Task.Run(()=>LoopAsync(_cts.Token));
        return Task.CompletedTask;
    }
    private async Task LoopAsync(CancellationToken cancellationToken)
    {
        while(!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // When locked or inactive, a pass sends nothing but still waits a second, so
                // publishing begins soon after the state changes.
                if(_license.IsUnlocked&&_license.State.LiveInternetActive)
                {
                    var language=LanguageCatalog.Normalize(_engine.Settings.Language);
                    // Rebuilt each pass, so a language change in settings applies within a second;
                    // "PIT" and "Pit Time" are passed untranslated.
                    var labels=new[]{T("Meilleur tour du jour",language),T("Pos",language),T("Pilote",language),T("Kart",language),T("Tours",language),T("Meilleur tour",language),T("Écart",language),T("En attente des premiers chronos…",language),T("Connexion au chronométrage…",language),T("Inter-session",language),T("Piste Karting",language),T("Session",language),T("Dernier tour",language),"PIT","Pit Time",T("Hors ligne",language)};
                    var logo=ReadLogo(_engine.Settings.TvLogoPath);
                    // Example: a new logo hash differs from the stored empty hash, so it is sent
                    // once; after success, later passes match and skip it.
                    var includeLogo=logo.Hash.Length>0&&logo.Hash!=_uploadedLogoHash;
                    // Removing the logo makes Hash empty, so one clear is sent; uploading another
                    // logo resets the flag so a later removal clears again.
                    var clearLogo=logo.Hash.Length==0&&!_logoClearSent;
                    var result=await _license.PublishLiveAsync(_engine.Snapshot(),_engine.Snapshot(PeriodKind.Jour),labels,language,
                        includeLogo?logo.Mime:null,includeLogo?logo.Hash:null,includeLogo?logo.Base64:null,clearLogo);
                    if(result.Ok)
                    {
                        // Stored state changes only on success, so a failed upload or clear is
                        // retried next pass.
                        if(includeLogo){ _uploadedLogoHash=logo.Hash; _logoClearSent=false; }
                        if(clearLogo){ _uploadedLogoHash=""; _logoClearSent=true; }
                        Report("Live Internet connecté",true);
                    }
                    else if(result.Error is "live_inactive" or "license_inactive" or "session_invalid") Report("Live Internet inactif",false);
                }
            }
            catch(Exception exception) when(!cancellationToken.IsCancellationRequested){ Report("Live Internet hors ligne · "+exception.Message,false); }
            // The swallowed cancellation lets the while condition end the loop normally.
            try { await Task.Delay(1000,cancellationToken); } catch(OperationCanceledException){}
        }
    }
    private static string T(string value,string language)=>Localization.T(value,language);
    private void Report(string message,bool ok)
    {
        // Identical messages are suppressed for two minutes, so "connected" every second is raised
        // once, then again after two minutes.
        if(message==_lastStatus&&DateTime.UtcNow-_lastStatusAt<TimeSpan.FromMinutes(2)) return;
        _lastStatus=message;_lastStatusAt=DateTime.UtcNow;
        StatusChanged?.Invoke(message,ok);
    }
    private sealed record LogoData(string Mime="",string Hash="",string Base64="");
    /// <summary>
    /// Returns an empty LogoData, which the loop reads as no logo, for a blank or missing path, an
    /// unsupported extension, an empty file, a file over 1,572,864 bytes, or any read error.
    /// </summary>
    private static LogoData ReadLogo(string? path)
    {
        try
        {
            if(string.IsNullOrWhiteSpace(path)||!File.Exists(path)) return new LogoData();
            var extension=Path.GetExtension(path).ToLowerInvariant();
            var mime=extension switch{".png"=>"image/png",".jpg" or ".jpeg"=>"image/jpeg",".webp"=>"image/webp",_=>""};
            if(mime.Length==0) return new LogoData();
            var bytes=File.ReadAllBytes(path);
            if(bytes.Length==0||bytes.Length>1_536*1024) return new LogoData();
            // The hash is lowercase hex SHA-256, 64 characters.
            return new LogoData(mime,Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),Convert.ToBase64String(bytes));
        }catch{return new LogoData();}
    }
    public async ValueTask DisposeAsync()
    {
        if(_cts is null) return;
        // Awaiting the loop ensures no publish is in flight after disposal; clearing both fields
        // lets StartAsync run again.
        _cts.Cancel(); if(_loop is not null) try{await _loop;}catch(OperationCanceledException){} _cts.Dispose(); _cts=null;_loop=null;
    }
}

public static class LiveInternetSlug
{
    /// <summary>
    /// FormD splits accents into base letters and combining marks, and the marks are dropped; other
    /// non-ASCII characters become hyphens. Example: "Évry Karting!" builds "evry-karting-", and
    /// collapsing and trimming give "evry-karting".
    /// </summary>
    public static string Normalize(string? value)
    {
        var raw=(value??"").Normalize(NormalizationForm.FormD);
        var builder=new StringBuilder(raw.Length);
        foreach(var character in raw)
        {
            var category=System.Globalization.CharUnicodeInfo.GetUnicodeCategory(character);
            if(category==System.Globalization.UnicodeCategory.NonSpacingMark) continue;
            builder.Append(char.IsLetterOrDigit(character)&&character<=127 ? char.ToLowerInvariant(character) : '-');
        }
        var slug=Regex.Replace(builder.ToString(),"-+","-").Trim('-');
        // After the cut to 60 a trailing hyphen is trimmed, so the result can be shorter than 60.
        return slug.Length<=60 ? slug : slug[..60].TrimEnd('-');
    }
    /// <summary>
    /// Normalize trims the separator the user just typed; this puts back one hyphen when the raw
    /// text ends in a non letter or digit, such as "mon kart " giving "mon-kart-", but not on empty
    /// or 60-character results.
    /// </summary>
    public static string NormalizeWhileTyping(string? value)
    {
        var keepTrailingSeparator=!string.IsNullOrEmpty(value)&&!char.IsLetterOrDigit(value[^1]);
        var normalized=Normalize(value);
        return keepTrailingSeparator&&normalized.Length is>0 and<60 ? normalized+"-" : normalized;
    }
}

public partial class LiveInternetWindow:Window
{
    /// <summary>
    /// _updatingSlug stops reentry, because assigning SlugText.Text inside the change handler
    /// raises TextChanged again.
    /// </summary>
    private readonly LicenseService _license; private readonly string _language; private bool _updatingSlug;
    internal LiveInternetWindow(LicenseService license){ InitializeComponent();_license=license;_language=LanguageCatalog.Normalize(SettingsStore.Load().Language);Localization.Apply(this,_language);SlugText.Text=license.State.LiveInternetSlug;
        // Refresh runs first with cached state; on Loaded a heartbeat updates the license state,
        // and the saved slug fills the box only if it is still empty.
        Loaded+=async(_,_)=>{await _license.HeartbeatAsync(); if(string.IsNullOrWhiteSpace(SlugText.Text)) SlugText.Text=_license.State.LiveInternetSlug; Refresh();}; Refresh(); }
    private string L(string value)=>Localization.T(value,_language);
    private string CurrentSlug=>LiveInternetSlug.Normalize(SlugText.Text);
    private string CurrentUrl=>"https://live.example/"+CurrentSlug;
    private void SlugText_Changed(object sender,TextChangedEventArgs e)
    {
        // The caret is kept by index and clamped, because normalization can shorten the text.
        if(_updatingSlug) return;_updatingSlug=true; var caret=SlugText.CaretIndex;
        var normalized=LiveInternetSlug.NormalizeWhileTyping(SlugText.Text);
        SlugText.Text=normalized;SlugText.CaretIndex=Math.Min(caret,normalized.Length);_updatingSlug=false;
        // The preview uses the full Normalize, so it shows no trailing hyphen and falls back to a
        // placeholder name when empty.
        var slug=LiveInternetSlug.Normalize(normalized); UrlPreview.Text="https://live.example/"+(slug.Length==0?"mon-karting":slug);
    }
    private void Refresh()
    {
        var active=_license.State.LiveInternetActive;
        OfferPanel.Visibility=active?Visibility.Collapsed:Visibility.Visible;
        ActiveActions.Visibility=active?Visibility.Visible:Visibility.Collapsed;
        StatusText.Text=active?L("Option Live Internet active"):L("Option Live Internet non souscrite");
        StatusBadge.Background=new SolidColorBrush(active?Color.FromRgb(211,242,224):Color.FromRgb(229,233,237));
        StatusText.Foreground=new SolidColorBrush(active?Color.FromRgb(18,117,67):Color.FromRgb(69,82,94));
        if(!string.IsNullOrWhiteSpace(_license.State.LiveInternetSlug)&&string.IsNullOrWhiteSpace(SlugText.Text)) SlugText.Text=_license.State.LiveInternetSlug;
        // Calling the handler directly normalizes the text and updates the preview even when no
        // Text assignment happened.
        SlugText_Changed(SlugText,new TextChangedEventArgs(TextBoxBase.TextChangedEvent,UndoAction.None));
    }
    /// <summary>
    /// Counted after normalization: "é!" becomes "e" and fails the three-character minimum.
    /// </summary>
    private bool ValidateSlug(){ if(CurrentSlug.Length>=3) return true; Message.Text=L("Le lien doit contenir au moins 3 caractères."); SlugText.Focus(); return false; }
    private async Task StartCheckout(string plan)
    {
        // License state is not refreshed after checkout, so the new status appears only when the
        // window is reopened.
        if(!ValidateSlug()) return;Message.Text=L("Ouverture du paiement sécurisé…");
        try
        {
            var result=await _license.CreateLiveCheckoutAsync(plan,CurrentSlug);
            if(!result.Ok||string.IsNullOrWhiteSpace(result.Url)){Message.Text=Friendly(result);return;}
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(result.Url!){UseShellExecute=true});
            Message.Text=L("Terminez la souscription dans votre navigateur, puis rouvrez cette fenêtre.");
        }catch(Exception exception){Message.Text=Localization.F("Connexion impossible : {0}",_language,exception.Message);}
    }
    private async void Monthly_Click(object sender,RoutedEventArgs e)=>await StartCheckout("monthly");
    private async void Annual_Click(object sender,RoutedEventArgs e)=>await StartCheckout("annual");
    private async void Save_Click(object sender,RoutedEventArgs e)
    {
        if(!ValidateSlug()) return;Message.Text=L("Enregistrement du lien…");
        // Refresh afterwards so the panels and slug reflect the updated license state.
        try{var result=await _license.ReserveLiveSlugAsync(CurrentSlug);Message.Text=result.Ok?L("Lien Live Internet enregistré."):Friendly(result);Refresh();}catch(Exception exception){Message.Text=Localization.F("Connexion impossible : {0}",_language,exception.Message);}
    }
    /// <summary>
    /// Opens the link built from the current text whether or not it was reserved.
    /// </summary>
    private void Open_Click(object sender,RoutedEventArgs e){ if(!ValidateSlug()) return; System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(CurrentUrl){UseShellExecute=true});}
    /// <summary>
    /// Known error codes map to localized sentences; any other code is shown raw.
    /// </summary>
    private string Friendly(LicenseResult result)=>result.Error switch{
        "live_slug_unavailable"=>L("Ce lien est déjà utilisé. Choisissez un autre nom."),"invalid_live_slug"=>L("Le nom du lien n’est pas valide."),"payment_not_configured"=>L("Le paiement Live Internet n’est pas encore configuré."),"license_inactive"=>L("Une licence TimeControl active est nécessaire."),"session_invalid"=>L("Reconnectez votre compte TimeControl."),_=>Localization.F("Erreur : {0}",_language,result.Error??"")};
    private void Close_Click(object sender,RoutedEventArgs e)=>Close();
}
