/*
 * Runs an HTTP server on top of the timing engine: JSON endpoints for live state and remote
 * session control, image and video assets, and one self-contained HTML display page. StartAsync
 * builds the app, maps all routes and then starts listening; DisposeAsync stops and releases it.
 * Handlers read the engine's settings and session at request time, so changes show up without a
 * restart. The served page polls /api/state once a second and renders the standings table,
 * countdown clock, best lap of the day and a checkered-flag video overlay.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using System.IO;
using System.Windows.Resources;

namespace Peldevik.Timing;

public sealed class LocalWebServer:IAsyncDisposable
{
 /// <summary>
 /// _app stays null until StartAsync builds it and is set back to null by DisposeAsync, which lets
 /// DisposeAsync do nothing when the server never started.
 /// </summary>
 private readonly TimingEngine _engine;WebApplication? _app;
 public LocalWebServer(TimingEngine engine){_engine=engine;}
 public async Task StartAsync(int port)
 {
  var b=WebApplication.CreateSlimBuilder();
  // ListenAnyIP binds the port on every network interface, not only loopback, so other devices on
  // the network can open the display pages.
  b.WebHost.ConfigureKestrel(x=>x.ListenAnyIP(port));
  _app=b.Build();
  // The optional period query is mapped by ParsePeriod; a missing or unrecognised value becomes
  // null and is passed to Snapshot as such. The page calls this twice per tick, once with its own
  // period and once with "jour" for the daily best lap.
  _app.MapGet("/api/state",(string? period)=>Results.Json(_engine.Snapshot(ParsePeriod(period))));
  // Summary for a remote client: licensed is always true, sessionRunning is true whenever a
  // current session exists, planned sessions are ordered by ScheduledAt, and drivers counts only
  // starters marked Selected. Snapshot is called separately for the flag and for the remaining
  // seconds.
  _app.MapGet("/api/remote",()=>Results.Json(new{licensed=true,trackName=_engine.Settings.TrackName,sessionId=_engine.CurrentSession?.Id,sessionRunning=_engine.CurrentSession!=null,flag=_engine.Snapshot().Flag,remainingSeconds=_engine.Snapshot().RemainingSeconds,sessions=_engine.Settings.PlannedSessions.OrderBy(x=>x.ScheduledAt).Select(x=>new{x.Id,x.Name,x.ScheduledAt,drivers=x.Starters.Count(s=>s.Selected)}),standings=_engine.GetStandings().Select(x=>new{x.Position,x.Kart,x.Driver,x.Laps,x.BestLapMilliseconds,x.GapMilliseconds})}));
  _app.MapPost("/api/remote/command",async(HttpRequest request)=>
  {
   // Case-insensitive matching lets a body with "action" and "sessionId" keys bind to the
   // RemoteCommand record.
   var command=await JsonSerializer.DeserializeAsync<RemoteCommand>(request.Body,new JsonSerializerOptions{PropertyNameCaseInsensitive=true});
   // An empty body or a SessionId that is not a GUID gives 400; a valid GUID with no matching
   // planned session gives 404 on the next check.
   if(command==null||!Guid.TryParse(command.SessionId,out var id))return Results.BadRequest(new{ok=false,error="invalid_session"});
   var s=_engine.Settings.PlannedSessions.FirstOrDefault(x=>x.Id==id);
   if(s==null)return Results.NotFound(new{ok=false,error="session_not_found"});
   // Lower-casing accepts "Start" or "STOP"; a null or unknown Action reaches the default branch
   // and returns 400 invalid_action.
   switch(command.Action?.ToLowerInvariant())
   {
    case "start":
     // Each selected starter with a non-blank transponder is registered before the session starts.
     // The transponder is reduced to its digits and left-padded with zeros to six characters, e.g.
     // "TX-1234" becomes "1234" and then "001234"; longer digit strings are kept whole.
     foreach(var k in s.Starters.Where(x=>x.Selected&&!string.IsNullOrWhiteSpace(x.Transponder)))_engine.Assign(new string(k.Transponder.Where(char.IsDigit).ToArray()).PadLeft(6,'0'),k.DriverName,k.KartNumber,k.Category);
     // The starter list passed here uses the same filter and normalisation as the assignments
     // above, so the transponder IDs match. The flag is set to green only after StartSession.
     _engine.StartSession(s.Name,s.FinishMode,TimeSpan.FromSeconds(s.DurationSeconds),s.TargetLaps,s.ExtraLaps,s.Id,s.ClassificationMode,s.Starters.Where(x=>x.Selected&&!string.IsNullOrWhiteSpace(x.Transponder)).Select(x=>new string(x.Transponder.Where(char.IsDigit).ToArray()).PadLeft(6,'0')),s.MinimumLapMilliseconds,s.RequiredPitStops,s.MinimumPitStopMilliseconds);_engine.SetFlag(RaceFlag.Green);break;
    // The red flag is set before the session ends. EndSession takes no session argument, yet the
    // id must still resolve to a planned session to reach this point.
    case "stop":_engine.SetFlag(RaceFlag.Red);_engine.EndSession();break;
    case "reset":_engine.ResetSession(s.Id);break;
    default:return Results.BadRequest(new{ok=false,error="invalid_action"});
   }
   return Results.Json(new{ok=true});
  });
  // The logo path is read from settings and checked on each request; a missing file gives 404, and
  // the page then hides its logo image.
  _app.MapGet("/api/logo",()=>File.Exists(_engine.Settings.TvLogoPath)?Results.File(_engine.Settings.TvLogoPath):Results.NotFound());
  // Loads the brand image from the WPF application's packed resources through a pack URI and
  // streams it as PNG.
  _app.MapGet("/api/brand-logo",()=>{var resource=System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/peldevik-logo.png"));return resource!=null?Results.Stream(resource.Stream,"image/png"):Results.NotFound();});
  _app.MapGet("/api/checkered-animation",(string? animation)=>
  {
   // A query value overrides the configured animation, and AnimationAsset turns any unknown name
   // into the Christmas clip.
   var selectedAnimation=animation??_engine.Settings.TvCheckeredAnimation;
   var(fileName,contentType)=AnimationAsset(selectedAnimation);
   try
   {
    var resource=System.Windows.Application.GetResourceStream(new Uri($"pack://application:,,,/Assets/{fileName}"));
    // Range processing lets the browser's video element request byte ranges while it buffers and
    // loops the clip.
    return resource!=null?Results.Stream(resource.Stream,contentType,enableRangeProcessing:true):Results.NotFound();
   }
   catch(IOException){return Results.NotFound();}
  });
  // All four paths serve the same page, rebuilt on each request so a change of language applies on
  // the next load.
  foreach(var route in new[]{"/","/tv","/live","/remote-tv"}) _app.MapGet(route,()=>Results.Content(TvHtml(),"text/html; charset=utf-8"));
  await _app.StartAsync();
 }
 /// <summary>
 /// The period keys are French words matched case-insensitively; anything else, including null,
 /// yields null.
 /// </summary>
 private static PeriodKind? ParsePeriod(string? v)=>v?.ToLowerInvariant() switch{"jour"=>PeriodKind.Jour,"semaine"=>PeriodKind.Semaine,"mois"=>PeriodKind.Mois,"annee"=>PeriodKind.Annee,_=>null};
 /// <summary>
 /// The default arm repeats the Christmas entry, which is the same fallback the page script uses
 /// for names it does not know.
 /// </summary>
 private static(string FileName,string ContentType)AnimationAsset(string animation)=>animation switch
 {
  "manga-girl-finish"=>("checkered-celebration.mp4","video/mp4"),
  "halloween-reaper"=>("halloween-reaper.mp4","video/mp4"),
  "christmas-santa-elf"=>("christmas-santa-elf.webm","video/webm"),
  _=>("christmas-santa-elf.webm","video/webm")
 };
 /// <summary>
 /// Stops the host before disposing it; clearing _app makes a second call do nothing.
 /// </summary>
 public async ValueTask DisposeAsync(){if(_app!=null){await _app.StopAsync();await _app.DisposeAsync();_app=null;}}
 private string TvHtml()
 {
  // The configured language is normalised first so that the lang attribute, the text direction and
  // the translations all use the same code.
  var language=LanguageCatalog.Normalize(_engine.Settings.Language);
  var direction=LanguageCatalog.Get(language).IsRightToLeft?"rtl":"ltr";
  // The page script reads these labels by index (t[0] daily best, t[10] track name, t[13] and
  // t[14] pit columns, and so on), so reordering or inserting entries shifts every label after it.
  string[] texts={Text("Meilleur tour du jour",language),Text("Pos",language),Text("Pilote",language),Text("Kart",language),Text("Tours",language),Text("Meilleur tour",language),Text("Écart",language),Text("En attente des premiers chronos…",language),Text("Connexion au chronométrage…",language),Text("Inter-session",language),Text("Piste Karting",language),Text("Session",language),Text("Dernier tour",language),Text("Arrêts",language),Text("Temps stands",language)};
  // Ordinal replacement fills the three placeholders; the labels are serialised to a JSON array
  // literal and written straight into the script.
  return Html.Replace("__LANG__",language,StringComparison.Ordinal).Replace("__DIR__",direction,StringComparison.Ordinal).Replace("__TEXTS__",JsonSerializer.Serialize(texts),StringComparison.Ordinal);
 }
 /// <summary>
 /// The French phrase passed in is the lookup key for Localization.T.
 /// </summary>
 private static string Text(string value,string language)=>Localization.T(value,language);
 /// <summary>
 /// Page logic: fmt shows milliseconds as m:ss.mmm, e.g. 83456 becomes "1:23.456", and zero or
 /// missing as a dash; gaps under a second read "+0.450". Column count is 7 plus the sectors plus 2
 /// with pit stops, and fonts shrink as it grows: 4 sectors with pits give 13, table font max(1.05,
 /// 2.2−7×0.13)=1.29vw, header 0.865vw. The clock shows mm:ss from remainingSeconds. If a fetch
 /// fails, the overlay is hidden and the connecting message replaces the table.
 /// </summary>
 private const string Html = """
<!doctype html><html lang="__LANG__"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width"><title>PELDEVIK Live</title><style>
*{box-sizing:border-box}body{margin:0;background:#090b10;color:#fff;font-family:"Segoe UI Variable Text",Segoe UI,Arial,sans-serif;min-height:100vh;padding-bottom:7vh}.top{display:grid;grid-template-columns:24vw 1fr 24vw;align-items:center;padding:1.4vh 3vw;background:#11151d;border-bottom:.35vh solid #ff5a1f;min-height:12vh}.top,main{position:relative;z-index:25}.custom-logo{max-width:21vw;max-height:8vh;object-fit:contain;justify-self:start}.race{text-align:center;font-size:2vw}.clock{font-size:3.5vw;font-variant-numeric:tabular-nums;font-weight:800;text-align:right}.channel{font-size:1vw;color:#9da8b7;text-transform:uppercase;letter-spacing:.1em}table{width:96%;margin:2.2vh auto;border-collapse:separate;border-spacing:0;table-layout:fixed;font-size:var(--table-font,2.2vw)}th{color:#b5becb;font-size:var(--header-font,1.25vw);text-transform:uppercase;letter-spacing:.045em;text-align:left;padding:1vh .55vw;background:#0d1118;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}td{padding:1.15vh .55vw;border-top:1px solid #303a47;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}tbody tr:nth-child(odd){background:#171d27}tbody tr:nth-child(even){background:#29323e}body.celebrating th{background:rgba(13,17,24,.88)}body.celebrating tbody tr:nth-child(odd){background:rgba(23,29,39,.82)}body.celebrating tbody tr:nth-child(even){background:rgba(41,50,62,.82)}.pos{font-size:calc(var(--table-font,2.2vw) * 1.25);font-weight:900;color:#ff6b35}.driver{font-weight:750}.kart{color:#c4ccd7}.number{text-align:center;font-variant-numeric:tabular-nums}.time{text-align:right;font-variant-numeric:tabular-nums;font-weight:800}.gap{text-align:right;color:#aeb8c5}.empty{text-align:center;color:#7f8997;padding:18vh 0;font-size:2vw}.checkered-celebration{position:fixed;z-index:20;pointer-events:none;visibility:hidden;opacity:0;transition:opacity .2s ease}.checkered-celebration.visible{visibility:visible}.checkered-celebration.manga-girl-finish{right:1vw;bottom:6vh;width:43vw;height:56vh;object-fit:contain;object-position:right bottom;mix-blend-mode:screen;transform:scaleX(-1)}.checkered-celebration.manga-girl-finish.visible{opacity:.92}.checkered-celebration.halloween-reaper{right:0;bottom:6vh;width:58vw;height:88vh;object-fit:contain;object-position:right bottom;mix-blend-mode:screen}.checkered-celebration.halloween-reaper.visible{opacity:.9}.checkered-celebration.christmas-santa-elf{right:0;bottom:6vh;width:100vw;height:82vh;object-fit:contain;object-position:right bottom}.checkered-celebration.christmas-santa-elf.visible{opacity:1}.footer{position:fixed;left:0;right:0;bottom:0;height:6vh;background:#11151d;border-top:.25vh solid #ff5a1f;display:flex;align-items:center;padding:0 3vw;gap:2.2vw;z-index:30}.peldevik-logo{width:15vw;max-height:4.3vh;object-fit:contain;object-position:left center}.daily{font-size:1.25vw;color:#FFD329;font-weight:600}@media(max-width:800px){.race{font-size:4vw}.clock{font-size:7vw}table{font-size:clamp(10px,var(--table-font,2.2vw),4vw)}th{font-size:clamp(8px,var(--header-font,1.25vw),2.7vw)}}
</style></head><body><header class="top"><img id="logo" class="custom-logo" src="/api/logo"><div class="race"><div id="track"></div><strong id="session"></strong></div><div class="clock" id="clock">00:00</div></header><main id="main"></main><video id="checkeredCelebration" class="checkered-celebration" muted loop playsinline preload="auto"></video><footer class="footer"><img class="peldevik-logo" src="/api/brand-logo" alt="PELDEVIK"><div class="daily" id="daily"></div></footer><script>
const lang='__LANG__',t=__TEXTS__;document.documentElement.dir='__DIR__';
const localTrack=value=>value==='Piste Karting'?t[10]:value,localSession=value=>value==='Inter-session'?t[9]:value.replace(/^Session (?=\d+$)/,t[11]+' '),q=new URLSearchParams(location.search),period=q.get('period')||'';logo.onerror=()=>logo.style.visibility='hidden';const esc=value=>String(value??'').replace(/[&<>"']/g,c=>({'&':'&amp;','<':'&lt;','>':'&gt;','"':'&quot;',"'":'&#39;'}[c]));const fmt=ms=>{if(!ms||ms<=0)return '—';let m=Math.floor(ms/60000),s=Math.floor(ms%60000/1000),x=ms%1000;return `${m}:${String(s).padStart(2,'0')}.${String(x).padStart(3,'0')}`},gap=ms=>ms<1000?`+0.${String(Math.max(0,ms||0)).padStart(3,'0')}`:'+'+fmt(ms);const animationValues=['manga-girl-finish','halloween-reaper','christmas-santa-elf'];let celebrationVisible=false,currentAnimation='';function updateCelebration(show,animation){const selected=animationValues.includes(animation)?animation:'christmas-santa-elf',changed=selected!==currentAnimation;if(changed){checkeredCelebration.classList.remove(...animationValues);checkeredCelebration.classList.add(selected);checkeredCelebration.src='/api/checkered-animation?animation='+encodeURIComponent(selected);checkeredCelebration.load();currentAnimation=selected}document.body.classList.toggle('celebrating',!!show);if(show&&(!celebrationVisible||changed)){celebrationVisible=true;checkeredCelebration.classList.add('visible');try{checkeredCelebration.currentTime=0}catch{}checkeredCelebration.play().catch(()=>{})}else if(!show&&celebrationVisible){celebrationVisible=false;checkeredCelebration.classList.remove('visible');checkeredCelebration.pause();try{checkeredCelebration.currentTime=0}catch{}}}
function tableHtml(s){const sectors=Array.isArray(s.sectorNames)?s.sectorNames:[],showPits=!!s.pitStopsEnabled,total=7+sectors.length+(showPits?2:0),font=Math.max(1.05,2.2-Math.max(0,total-6)*.13),header=Math.max(.72,1.25-Math.max(0,total-6)*.055);document.documentElement.style.setProperty('--table-font',font+'vw');document.documentElement.style.setProperty('--header-font',header+'vw');const numericWidth=Math.max(5,Math.min(9,58/Math.max(6,total-2)));const driverWidth=Math.max(16,36-sectors.length*2-(showPits?3:0));const cols=[6,driverWidth,7,6,...sectors.map(()=>numericWidth),numericWidth+2,numericWidth+2,numericWidth+1,...(showPits?[6,numericWidth+2]:[])];const sum=cols.reduce((a,b)=>a+b,0),colgroup='<colgroup>'+cols.map(x=>`<col style="width:${x/sum*100}%">`).join('')+'</colgroup>';const sectorHeads=sectors.map(x=>`<th class="time">${esc(x)}</th>`).join('');const pitHeads=showPits?`<th class="number">${t[13]}</th><th class="time">${t[14]}</th>`:'';const rows=s.standings.map(x=>{const values=x.sectorMilliseconds||{};const sectorCells=sectors.map(name=>`<td class="time">${fmt(values[name]??values[name.toLowerCase()]??0)}</td>`).join('');const stops=s.requiredPitStops>0?`${x.pitStops||0}/${s.requiredPitStops}`:`${x.pitStops||0}`;const pitCells=showPits?`<td class="number">${stops}</td><td class="time">${fmt(x.pitTimeMilliseconds)}</td>`:'';return `<tr><td class="pos">${x.position}</td><td class="driver">${esc(x.driver)}</td><td class="kart">${esc(x.kart)}</td><td class="number">${x.laps}</td>${sectorCells}<td class="time">${fmt(x.lastLapMilliseconds)}</td><td class="time">${fmt(x.bestLapMilliseconds)}</td><td class="gap">${x.position===1?'—':gap(x.gapMilliseconds)}</td>${pitCells}</tr>`}).join('');return `<table>${colgroup}<thead><tr><th>${t[1]}</th><th>${t[2]}</th><th>${t[3]}</th><th class="number">${t[4]}</th>${sectorHeads}<th class="time">${t[12]}</th><th class="time">${t[5]}</th><th class="time">${t[6]}</th>${pitHeads}</tr></thead><tbody>${rows}</tbody></table>`}
async function refresh(){try{let [s,d]=await Promise.all([fetch('/api/state?period='+period,{cache:'no-store'}).then(x=>x.json()),fetch('/api/state?period=jour',{cache:'no-store'}).then(x=>x.json())]);track.textContent=localTrack(s.track);session.textContent=localSession(s.session);clock.textContent=`${String(Math.floor(s.remainingSeconds/60)).padStart(2,'0')}:${String(s.remainingSeconds%60).padStart(2,'0')}`;updateCelebration(!!s.showCheckeredAnimation,s.checkeredAnimation);let best=d.standings.find(x=>x.bestLapMilliseconds>0);daily.textContent=best?`${t[0]} : ${best.driver} · ${fmt(best.bestLapMilliseconds)}`:`${t[0]} : -`;main.innerHTML=s.standings.length?tableHtml(s):`<div class="empty">${t[7]}</div>`}catch(e){updateCelebration(false,currentAnimation);main.innerHTML=`<div class="empty">${t[8]}</div>`}}refresh();setInterval(refresh,1000);
</script></body></html>
""";
 /// <summary>
 /// SessionId is kept as a string and checked with Guid.TryParse in the command handler.
 /// </summary>
 private sealed record RemoteCommand(string Action,string SessionId);
}
