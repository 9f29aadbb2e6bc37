/*
 * Publishes the chest counter to an OBS browser source as two local files. Write turns the view
 * into a small script that calls window.renderOverlay, and it also renders the HTML page. Each
 * file is written only when its text differs from what is on disk, through a temporary file and a
 * move. The page shows dashes at first, then reloads the data script every two seconds, updating
 * only text that changed. OverlayPublisher keeps the last view and passes a new one to its
 * callback only when the content changed, unless forced.
 */
namespace Contador.Engine;

using ChestCounter;

/// <summary>Static browser source for OBS updated only on state changes
/// (counter, session, match, visual estimate). Never reads replay files — the
/// source is a local file with zero framework dependency.</summary>
public static class ObsHud
{
    /// <summary>
    /// A single lock covers every Write call, so two callers never share the same .tmp file or
    /// compare against a file while it is being replaced.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// The coin image is built once, on first use, and inlined as a PNG data URI, so the page needs
    /// no image file beside it.
    /// </summary>
    private static readonly Lazy<string> Coin = new(() => "data:image/png;base64," +
        Convert.ToBase64String(TokenIcon.Frame(64)));

    /// <summary>
    /// These keys must match the ones the page script reads; a missing last or teamLast value is
    /// shown as an em dash.
    /// </summary>
    private static string Payload(OverlayView v) => System.Text.Json.JsonSerializer.Serialize(new
    {
        total = v.Total,
        last = v.Last ?? "—",
        teamLast = v.LastTeamChests ?? "—",
        session = v.Session,
        treasures = v.Treasures,
        inMatch = v.CurrentLive,
        visual = v.VisualEstimate
    });

    public static void Write(Store store, OverlayView view)
    {
        lock (Sync)
        {
            // Full HTML mode keeps only a tiny data script in OBS refreshes.
            string dataPath = Path.Combine(store.Folder, "overlay-data.js");
            string data = "window.renderOverlay(" + Payload(view) + ");";
            // Skipping identical content leaves the polled file unchanged, so the page reloads the
            // same script and setText finds nothing to update.
            if (!File.Exists(dataPath) || File.ReadAllText(dataPath) != data)
                Atomic(dataPath, data);
            string html = Render(view);
            if (!File.Exists(store.OverlayPath) || File.ReadAllText(store.OverlayPath) != html)
                Atomic(store.OverlayPath, html);
        }
    }

    /// <summary>
    /// Writing to a sibling .tmp file and then moving it over the target means a reader sees either
    /// the old file or the new one, never a partly written file.
    /// </summary>
    private static void Atomic(string path, string value)
    {
        string temp = path + ".tmp";
        File.WriteAllText(temp, value);
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// With $$, the single braces in the CSS and script stay literal; only double braces are
    /// interpolated.
    /// </summary>
    public static string Render(OverlayView view) => $$"""
<!doctype html>
<html lang="es"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width, initial-scale=1">
<title>Contador · Overlay HUD</title>
<style>
html,body{margin:0;background:transparent!important;overflow:hidden;color:#fff}
.hud{box-sizing:border-box;width:256px;padding:8px 20px 8px 8px;text-align:right;
  font:italic 600 18px/1.22 "Bahnschrift SemiCondensed","Bahnschrift",sans-serif;font-stretch:semi-condensed}
.outline{paint-order:stroke fill;-webkit-text-stroke:2px #0b0f18;text-shadow:1px 1px 0 #0b0f18}
.total{display:flex;align-items:center;justify-content:flex-end;gap:8px;height:48px;margin-bottom:2px}
.coin{width:34px;height:34px;object-fit:contain;flex:none}
.number{font-size:40px;font-weight:700;font-family:"Bahnschrift Condensed","Bahnschrift",sans-serif;font-stretch:condensed;-webkit-text-stroke:3px #0b0f18;line-height:1}
.row{height:22px;white-space:nowrap}.label{color:#ffe9a6}.sep{white-space:pre}.treasure{color:#ffd23f}
.dot{display:none;width:9px;height:9px;border-radius:50%;background:#ff3b30;box-shadow:0 0 0 1px #0b0f18;margin-right:6px;vertical-align:middle}
.playing .dot{display:inline-block}
</style></head><body>
<main class="hud" aria-label="Contador de cofres">
  <div class="total"><img class="coin" src="{{Coin.Value}}" alt=""><span id="total" class="number outline"></span></div>
  <div class="row"><span class="dot" aria-hidden="true"></span><span id="state" class="label outline"></span><span id="state-value" class="outline"></span></div>
  <div class="row outline"><span class="label">Última partida<span class="sep">  •  </span></span><span id="last"></span></div>
  <div class="row outline" title="Mínimo detectado en la última partida: tus cofres más los de compañeros visibles en la repetición. Puede faltar información."><span class="label">Equipo (última)<span class="sep">  •  </span></span><span id="teamLast"></span></div>
  <div class="row outline"><span class="label">Esta sesión<span class="sep">  •  </span></span><span id="session"></span></div>
  <div class="row outline"><span class="label">Tesoros<span class="sep">  •  </span></span><span id="treasures" class="treasure"></span></div>
</main>
<script>
window.renderOverlay=function(d){
  function setText(key,value){const node=document.getElementById(key);value=String(value);
    if(node.textContent!==value)node.textContent=value;}
  for(const key of ['total','last','teamLast','session','treasures'])setText(key,d[key]);
  if(document.body.classList.contains('playing')!==d.inMatch)document.body.classList.toggle('playing',d.inMatch);
  setText('state',d.inMatch?(d.visual?'Visual (aprox.)  •  ':'En partida'):'Estado  •  ');
  setText('state-value',d.inMatch?(d.visual||''):'Esperando');
};
window.renderOverlay({{Payload(new OverlayView("—", null, "", false, null, [], "—", "—", null))}});
let loading=false;
function refresh(){if(loading)return;loading=true;const s=document.createElement('script');
  s.src='overlay-data.js?t='+Date.now();s.onload=s.onerror=()=>{s.remove();loading=false};document.head.appendChild(s)}
refresh();setInterval(refresh,2000);
</script></body></html>
""";
}

/// <summary>UI-side publication guard: publishes only changed content
/// unless forced.</summary>
public sealed class OverlayPublisher
{
    private readonly Action<OverlayView> publish;
    /// <summary>
    /// The field is volatile so that a view stored on one thread is visible to Current and
    /// UpdatePresence on another.
    /// </summary>
    private volatile OverlayView current;

    public OverlayPublisher(OverlayView initial, Action<OverlayView> publish)
    {
        current = initial;
        this.publish = publish;
    }

    public OverlayView Current => current;

    public void Publish(OverlayView model, bool force = false)
    {
        // HasSameContent decides what counts as a change; force publishes even an identical view.
        if (!force && model.HasSameContent(current)) return;
        current = model;
        publish(model);
    }

    /// <summary>Presence alone changes visible labels without touching the
    /// counter.</summary>
    public void UpdatePresence(bool recording)
    {
        // The field is read once so that the check and the copy below both use the same view.
        var view = current;
        if (view.CurrentLive == recording) return;
        // Entering a match shows an ellipsis and the EN PARTIDA badge, while leaving shows the
        // last match value again; both clear the visual estimate.
        Publish(view with
        {
            CurrentLive = recording,
            Current = recording ? "…" : view.Last,
            VisualEstimate = null,
            Badge = recording ? "EN PARTIDA" : null
        });
    }
}
