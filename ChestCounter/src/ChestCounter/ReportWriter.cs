/*
 * Turns the tracker's match data into three outputs: a self-refreshing HTML report, a small HTML
 * overlay and a semicolon-separated CSV. WriteAll builds one filtered view of the data and passes
 * it to Report, the overlay path and Csv in that order, writing each through WriteAtomic. Report
 * builds the page in a single StringBuilder from top to bottom: header and tiles, a 30-day chart,
 * chest types, treasure sources, the treasure list and the latest matches. The static Progress
 * field and the settable hooks are shared state that other code sets before a render to change
 * what the page shows and how often it reloads.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;

namespace ChestCounter;

/// <summary>
/// Static, so every hook and the Progress field are global to the process, and any render sees
/// whatever was set most recently.
/// </summary>
public static class ReportWriter
{
    /// <summary>Analyse des replays en cours. Set par Tracker ; la page la montre et s'actualise.</summary>
    public static volatile ScanProgress? Progress;
    /// <summary>
    /// Shared stylesheet for the report page. The .team rows and spans stay hidden until the inline
    /// script adds showteam to body. The nth-child rules pin the tooltips of the first and last
    /// three chart columns to the column edge so they stay inside the chart. The !important height
    /// on .bar.zero overrides the inline 0% height so empty days still show a sliver.
    /// </summary>
    const string Style = """
        :root{color-scheme:dark;--bg:#101C2E;--ink:#FFF4DF;--ink2:#FFF4DF;--muted:#BDCEE3;--title:#FFF4DF;--card:#182D48;--cink:#FFF4DF;--cmuted:#BDCEE3;--line:#4F7295;--track:#294360;--gold:#FFC857;--star:#D7B6FF;--team:#9EDDD6;--warn:#FFB09A;--warnbg:#412B38}
        *{box-sizing:border-box}
        body{margin:0;background:var(--bg);color:var(--ink);font:15px/1.5 "Segoe UI",system-ui,-apple-system,sans-serif}
        main{max-width:1120px;margin:0 auto;padding:36px 16px 56px;display:flex;flex-direction:column;gap:28px}
        .pirate{font-family:"Segoe UI",system-ui,sans-serif;font-weight:600}
        .num{font-family:"Segoe UI",system-ui,sans-serif;font-variant-numeric:tabular-nums}
        header{display:flex;flex-wrap:wrap;align-items:center;justify-content:space-between;gap:20px;background:#6E2636;padding:24px;border-radius:12px}
        .brand-coin{width:76px;height:76px;object-fit:contain;flex:none}
        .brand{display:flex;align-items:center;gap:14px}
        h1{margin:0;font-size:30px;line-height:1.2;color:var(--title);text-wrap:balance}
        .who{font-size:15px;color:var(--muted);margin-top:4px}.who b{color:var(--ink2)}
        .muted{color:var(--muted)}
        h2{margin:0 0 14px;font-size:21px;font-weight:600;line-height:1.2;color:var(--title)}
        .tiles{display:grid;grid-template-columns:repeat(6,minmax(0,1fr));gap:12px}
        .tile{background:var(--card);color:var(--cink);border:1px solid var(--line);border-radius:8px;padding:14px 16px;display:flex;flex-direction:column;gap:2px}
        .tile .v{font-size:36px;font-weight:700;line-height:1.1}
        .tile .l{font-size:13px;color:var(--cmuted)}
        .tile .s{font-size:12px;color:var(--cmuted);margin-top:4px}
        .tile.hero{grid-column:span 2;background:var(--card);color:var(--ink);justify-content:space-between}
        .tile.hero .k{font-size:16px;color:var(--muted)}
        .tile.hero .v{font-size:60px;color:var(--gold);line-height:1.1}
        .tile.hero .l{color:var(--muted)}
        ::selection{background:#695128;color:var(--ink)}
        :focus-visible{outline:2px solid var(--gold);outline-offset:3px}
        @media (max-width:820px){.tiles{grid-template-columns:repeat(2,minmax(0,1fr))}.tile.hero{grid-column:span 2}}
        .card{background:var(--card);color:var(--cink);border:1px solid var(--line);border-radius:8px;padding:6px 16px;overflow-x:auto}
        .two{display:grid;grid-template-columns:repeat(2,minmax(0,1fr));gap:20px}
        @media (max-width:820px){.two{grid-template-columns:1fr}}
        table{width:100%;border-collapse:collapse;font-variant-numeric:tabular-nums}
        th,td{text-align:left;padding:9px 8px;border-bottom:1px solid var(--line);vertical-align:middle}
        th{white-space:nowrap;font-size:12px;text-transform:uppercase;letter-spacing:.08em;color:var(--cmuted);font-weight:600}
        tr:last-child td{border-bottom:none}
        td.n{text-align:right;font-weight:700}
        td.nw{white-space:nowrap}
        .big{font-size:20px}
        .items{color:var(--cmuted);font-size:13px}
        .star{color:var(--star);font-weight:600}
        .gold{color:var(--gold)}
        .sw{display:inline-block;width:10px;height:10px;border-radius:2px;margin-right:10px;vertical-align:-1px}
        .meter{display:block;width:140px;height:6px;background:var(--track);border-radius:3px;overflow:hidden}
        .meter i{display:block;height:6px}
        .flag{display:flex;gap:12px;align-items:flex-start;background:#3a1f12;color:#f6dfb0;border:1px solid #c8412f;border-radius:8px;padding:12px 14px;font-size:14px;margin-top:12px}
        tr.unusual td{background:var(--warnbg)}
        .warn{color:var(--warn)}
        .chart{padding:18px 18px 12px}
        .bars{display:flex;align-items:stretch;gap:4px;height:150px;padding-top:26px}
        .col{flex:1;min-width:5px;display:flex;align-items:flex-end;position:relative;cursor:default}
        .bar{width:100%;background:var(--gold);border-radius:3px 3px 0 0;transition:filter .12s}
        .bar.top{background:#E48987}
        .bar.zero{background:var(--line);height:3px!important}
        .col:hover .bar{filter:brightness(1.15)}
        .tip{position:absolute;left:50%;transform:translateX(-50%);white-space:nowrap;background:var(--cink);color:var(--card);
             padding:3px 8px;border-radius:6px;font-size:12px;font-weight:600;opacity:0;pointer-events:none;transition:opacity .12s;z-index:2}
        .col:nth-child(-n+3) .tip{left:0;transform:none}
        .col:nth-last-child(-n+3) .tip{left:auto;right:0;transform:none}
        .col:hover .tip{opacity:1}
        .axis{display:flex;justify-content:space-between;gap:8px;color:var(--cmuted);font-size:12px;margin-top:8px;border-top:1px dashed var(--line);padding-top:6px}
        .head{display:flex;flex-wrap:wrap;align-items:center;justify-content:space-between;gap:12px;margin-bottom:10px}
        .head h2{margin:0}
        .teamtoggle{display:inline-flex;align-items:center;gap:10px;min-height:44px;font-size:14px;color:var(--ink2);cursor:pointer;user-select:none}
        .teamtoggle input{width:18px;height:18px;accent-color:var(--gold);cursor:pointer}
        .team{display:none}
        body.showteam tr.team{display:table-row}
        body.showteam span.team{display:inline}
        tr.team td{opacity:.8}
        .by{white-space:nowrap}
        .by svg{vertical-align:-3px;margin-right:6px}
        footer{font-size:13px;color:var(--muted);border-top:1px dashed var(--gold);padding-top:14px}
        .loading{display:flex;gap:16px;align-items:center;background:var(--card);color:var(--cink);border:2px solid var(--gold);border-radius:8px;padding:16px 18px}
        .loading .muted{color:var(--cmuted)}
        .spin{width:30px;height:30px;flex:none;border:3px solid var(--line);border-top-color:#FFC857;border-radius:50%;animation:spin .8s linear infinite}
        @keyframes spin{to{transform:rotate(360deg)}}
        .loading .grow{flex:1;min-width:0}
        .pbar{height:8px;background:var(--line);border-radius:4px;overflow:hidden;margin:8px 0 6px}
        .pbar i{display:block;height:100%;background:#FFC857}
        .profiles{margin-top:-16px;font-size:13px}
        """;

    /// <summary>
    /// Header image used only when ReportBrandImage is not set.
    /// </summary>
    const string ChestIcon = "<svg width=\"52\" height=\"52\" viewBox=\"0 0 56 56\" aria-hidden=\"true\">"
        + "<rect x=\"6\" y=\"20\" width=\"44\" height=\"28\" rx=\"4\" fill=\"#7a4a1e\" stroke=\"#e7b440\" stroke-width=\"3\"/>"
        + "<path d=\"M6 26 Q28 4 50 26\" fill=\"#965d27\" stroke=\"#e7b440\" stroke-width=\"3\"/>"
        + "<rect x=\"24\" y=\"24\" width=\"8\" height=\"10\" rx=\"2\" fill=\"#e7b440\"/>"
        + "<line x1=\"6\" y1=\"34\" x2=\"50\" y2=\"34\" stroke=\"#e7b440\" stroke-width=\"2\"/></svg>";

    /// <summary>
    /// Team marker placed before teammate names in the treasure table and before team finds in the
    /// latest-matches cells.
    /// </summary>
    const string TeamIcon = "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" aria-hidden=\"true\">"
        + "<circle cx=\"9\" cy=\"8\" r=\"3.2\" fill=\"none\" stroke=\"#1f7f7a\" stroke-width=\"2\"/>"
        + "<path d=\"M3 20c0-3.5 2.7-6 6-6s6 2.5 6 6\" fill=\"none\" stroke=\"#1f7f7a\" stroke-width=\"2\"/>"
        + "<circle cx=\"17\" cy=\"9\" r=\"2.6\" fill=\"none\" stroke=\"#1f7f7a\" stroke-width=\"2\"/>"
        + "<path d=\"M16 14c3 0 5 2.2 5 5\" fill=\"none\" stroke=\"#1f7f7a\" stroke-width=\"2\"/></svg>";

    const string FlagIcon = "<svg width=\"18\" height=\"18\" viewBox=\"0 0 24 24\" aria-hidden=\"true\" "
        + "style=\"flex:none;margin-top:2px\"><path d=\"M5 21V4M5 4h11l-2 4 2 4H5\" fill=\"none\" stroke=\"#ff8a6a\" "
        + "stroke-width=\"2\" stroke-linejoin=\"round\"/></svg>";

    /// <summary>Décide quelles parties comptent comme « cette session ».
    /// Posé par MainWindow juste avant de régénérer. Sans filtre, une partie compte
    /// si elle s'est terminée après le démarrage du suivi.</summary>
    public static Func<MatchRecord, bool>? SessionFilter { get; set; }

    /// <summary>Point d'entrée de l'affichage (overlay). Posé par MainWindow.
    /// Par défaut, le montage écrit overlay.html à côté des autres fichiers.</summary>
    public static Action<Store, OverlayView>? OverlayWriter { get; set; }

    /// <summary>Icône de la marque sur l'en-tête. Posé par MainWindow.</summary>
    public static Func<string>? ReportBrandImage { get; set; }

    /// <summary>
    /// Culture used for every number and date formatted in the report, whichever language L is set
    /// to.
    /// </summary>
    static CultureInfo Fr => L.Culture;

    /// <summary>Enregistre le rapport, l'overlay et la CSV. Silencieux si l'écriture échoue (fichier ouvert…).</summary>
    public static void WriteAll(Store store, Config config, TrackerData data)
    {
        // One try covers all three outputs, so an exception while building or writing the report
        // means the overlay and CSV are not attempted in that call.
        try
        {
            // The same filtered view feeds the report, the overlay and the CSV, so the three
            // always describe the same set of matches.
            var shown = Profiles.View(data, config);
            WriteAtomic(store.ReportPath, Report(config, shown, Profiles.List(data, config)));

            // WriteOverlay has its own catch, so an overlay failure does not stop the CSV write
            // that follows.
            WriteOverlay(store, OverlayModel.Build(shown, null, false));
            WriteAtomic(store.CsvPath, Csv(shown));
        }
        catch (Exception ex)
        {
            // L.T receives the French, English and Spanish text in that order, the same convention
            // used for every user-facing string in this class.
            Console.WriteLine(L.T(
                "Impossible d'écrire le rapport : " + ex.Message,
                "Cannot write the report: " + ex.Message,
                "No se puede escribir el informe: " + ex.Message));
        }
    }

    /// <summary>
    /// Writes the content to a sibling .tmp file, then moves it over the target. A browser
    /// reloading the report reads either the previous file or the new one, never a file that is
    /// still being written.
    /// </summary>
    static void WriteAtomic(string path, string content)
    {
        string tmp = path + ".tmp";
        // UTF-8 without a byte-order mark; the HTML also declares utf-8 in its meta tag.
        File.WriteAllText(tmp, content, new UTF8Encoding(false));
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>Debut de cette session : fixe au demarrage du suivi.</summary>
    public static readonly DateTime SessionStartUtc = DateTime.UtcNow;

    /// <summary>Vrai si la partie appartient à cette session : filtre posé par MainWindow,
    /// sinon fin de partie après le démarrage du suivi (deux minutes de marge).</summary>
    public static bool IsThisSession(MatchRecord m)
    {
        // A filter set by the caller fully replaces the time rule below, including the two-minute
        // margin.
        if (SessionFilter != null)
            return SessionFilter(m);
        // Falls back to the analysis time when the match start is unknown. An Unspecified kind is
        // declared UTC first; otherwise ToUniversalTime would treat the value as local time and
        // shift it.
        DateTime start = m.MatchStartUtc ?? m.AnalyzedAtUtc;
        if (start.Kind == DateTimeKind.Unspecified)
            start = DateTime.SpecifyKind(start, DateTimeKind.Utc);
        // Compares the match end (start plus duration, or the start alone when the duration is
        // unknown) with SessionStartUtc minus two minutes. Example: tracking starts at 20:00 UTC
        // and a match starts at 19:45 and lasts 840 s, so it ends at 19:59, which is at least
        // 19:58 and counts. SessionStartUtc is fixed when the class's static fields are
        // initialised.
        return start.ToUniversalTime().AddSeconds(m.DurationSeconds ?? 0) >= SessionStartUtc.AddMinutes(-2);
    }

    /// <summary>
    /// HTML-encodes text for the page and turns null into an empty string, so callers can pass
    /// optional fields directly.
    /// </summary>
    static string H(string? s) => WebUtility.HtmlEncode(s ?? "");

    /// <summary>
    /// Local time of the match, used for sorting, day buckets, displayed dates and CSV timestamps.
    /// It falls back to the analysis time like IsThisSession.
    /// </summary>
    static DateTime When(MatchRecord m) => (m.MatchStartUtc ?? m.AnalyzedAtUtc).ToLocalTime();

    /// <summary>Police Pirata One encodée en base64 — aucun fichier à livrer ni à distribuer.</summary>
    static string LoadFontFace()
    {
        // Any failure, including a resource that cannot be read, yields an empty rule instead of
        // breaking the report.
        try
        {
            // The font is read from the assembly's embedded resources. A missing resource returns
            // null, which gives an empty string here.
            using var s = typeof(ReportWriter).Assembly.GetManifestResourceStream("PirataOne.woff2");
            if (s is null)
                return "";
            using var mem = new MemoryStream();
            s.CopyTo(mem);
            // Builds a @font-face rule with the font inlined as a base64 data URI, so the
            // generated page needs no separate font file next to it.
            return "@font-face{font-family:'Pirata One';src:url(data:font/woff2;base64,"
                 + Convert.ToBase64String(mem.ToArray()) + ") format('woff2');font-display:swap}";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Loaded once when the type is initialised, then prepended to Style in every rendered report.
    /// </summary>
    static readonly string FontFace = LoadFontFace();

    /// <summary>
    /// Builds the whole report page as one string. The sections share the matches list sorted
    /// newest first and the totals computed at the top. The section headings are closed in the same
    /// order they are opened: the two-column block spans the chest-type and treasure-source
    /// sections.
    /// </summary>
    public static string Report(Config config, TrackerData data, IReadOnlyList<Profile> profiles)
    {
        // Progress is volatile and Tracker can clear it at any time, so it is read once here. That
        // keeps the refresh interval and the loading card in agreement for this render.
        var progress = Progress;
        // Newest first, so FirstOrDefault below picks the most recent name and Take(100) later
        // keeps the latest matches.
        var matches = data.Matches.OrderByDescending(When).ToList();
        int total = matches.Sum(m => m.ChestsOpened);
        // Zero matches gives 0 instead of dividing by zero. For example, 45 chests over 6 matches
        // gives 7.5.
        double perMatch = matches.Count > 0 ? (double)total / matches.Count : 0;
        // Max would throw on an empty list, hence the guard.
        int best = matches.Count > 0 ? matches.Max(m => m.ChestsOpened) : 0;
        int treasures = matches.Sum(m => m.TreasureFinds.Count);
        int teamTreasures = matches.Sum(m => m.TeamTreasureFinds.Count);
        // Session chests are counted over the same shown matches, using IsThisSession for each
        // one.
        int sessionTotal = matches.Where(IsThisSession).Sum(m => m.ChestsOpened);

        // Player name, taken from the most recent match that has one.
        string player = matches.Select(m => m.PlayerName).FirstOrDefault(n => !string.IsNullOrEmpty(n)) ?? "";

        // Un tresor tous les X coffres.
        int every = treasures > 0 ? (int)Math.Round((double)total / treasures) : 0;

        var sb = new StringBuilder();
        string title = L.T("Compteur de coffres", "Chest Counter", "Contador de cofres");
        // DateTime.Now is local time. Each language gets its own date pattern, but all of them are
        // formatted with the same culture.
        string updated = L.T(
            "Mis à jour le " + DateTime.Now.ToString("dd/MM/yyyy à HH:mm:ss", Fr) + " · actualisation auto",
            "Updated " + DateTime.Now.ToString("d MMM yyyy 'at' HH:mm:ss", Fr) + " · auto refresh",
            "Actualizado el " + DateTime.Now.ToString("dd/MM/yyyy 'a las' HH:mm:ss", Fr) + " · actualización automática");
        // Header, period line, optional loading card, other profiles and the stat tiles. Refresh
        // is 2 seconds while a scan is in progress and 15 otherwise. The brand image URL is
        // HTML-encoded into src, and the player line appears only when a name was found. In the
        // treasure tile the sub-line joins the "1 every N" text and the team estimate with <br>
        // only when both exist; when neither applies the sub is an empty string rather than null,
        // so Tile still emits an empty sub element.
        sb.Append($"""
<!doctype html><html lang="{L.Code}"><head><meta charset="utf-8">
<meta name="viewport" content="width=device-width,initial-scale=1">
<meta http-equiv="refresh" content="{(progress != null ? 2 : 15)}">
<title>{title}</title><style>{FontFace}{Style}</style></head><body><main>
<header><div class="brand">{(ReportBrandImage is null
    ? ChestIcon
    : "<img class=\"brand-coin\" src=\"" + H(ReportBrandImage()) + "\" alt=\"Moneda de Contador\">")}<div><h1 class="pirate">{title}</h1>{(player.Length > 0 ? "<div class=\"who\"><b>" + H(player) + "</b></div>" : "")}</div></div>
<span class="muted" style="font-size:13px">{updated}</span></header>
<p class="who">{L.T("Période", "Period", "Período")}: {H(MatchPeriod.Describe(config))}</p>
{LoadingCard(progress)}{ProfilesLine(profiles, player)}
<section class="tiles">
  <div class="tile hero"><div class="k">{L.T("Coffres au total", "Chests in total", "Cofres en total")}</div><div class="v num">{total.ToString("N0", Fr)}</div><div class="l">{L.T("ouverts ou détruits par toi · " + sessionTotal.ToString("N0", Fr) + " depuis le lancement",
        "opened or destroyed by you · " + sessionTotal.ToString("N0", Fr) + " since the tool started",
        "abiertos o destruidos por ti · " + sessionTotal.ToString("N0", Fr) + " desde que se abrió")}</div></div>
  {Tile(matches.Count.ToString("N0", Fr), L.T("parties analysées", "matches analyzed", "partidas analizadas"))}
  {Tile(perMatch.ToString("0.0", Fr), L.T("coffres par partie", "chests per match", "cofres por partida"))}
  {Tile(best.ToString("N0", Fr), L.T("record en une partie", "best match", "récord en una partida"))}
  {Tile(treasures.ToString("N0", Fr), L.T("trésors trouvés", "treasures found", "tesoros encontrados"),
        (every > 0 ? L.T("1 tous les " + every.ToString("N0", Fr) + " coffres", "1 every " + every.ToString("N0", Fr) + " chests", "1 cada " + every.ToString("N0", Fr) + " cofres") : null)
      + (teamTreasures > 0 ? (every > 0 ? "<br>" : "")
        + L.T($"+{teamTreasures} par l'équipe (estimation)", $"+{teamTreasures} by the team (estimate)", $"+{teamTreasures} del equipo (estimación)") : ""))}
</section>
""");

        // Chests by day — detecter les jours durs d'un coup d'oeil.
        var today = DateTime.Now.Date;
        // Thirty local dates, oldest first: index 0 is today minus 29 days and index 29 is today.
        var days = Enumerable.Range(0, 30).Select(i => today.AddDays(i - 29)).ToList();
        // Sums chests per local calendar day. Matches older than the 30-day window do not appear
        // in the chart.
        var byDay = days.Select(d => matches.Where(m => When(m).Date == d).Sum(m => m.ChestsOpened)).ToList();
        // The floor of 1 avoids a division by zero when every day is empty.
        int maxDay = Math.Max(1, byDay.Max());
        sb.Append($"""
<section><h2 class="pirate">{L.T("Coffres par jour", "Chests per day", "Cofres por día")}</h2><div class="card chart"><div class="bars">
""");
        for (int i = 0; i < days.Count; i++)
        {
            int v = byDay[i];
            // Bar height relative to the busiest day. For example, 12 chests against a maximum of
            // 40 gives 30%.
            int pct = (int)Math.Round(100.0 * v / maxDay);
            DateTime d = days[i];
            string tip = d.ToString(L.T("ddd dd/MM", "ddd d MMM", "ddd dd/MM"), Fr)
                       + L.T(" : ", ": ", ": ") + L.Count(v, "coffre", "chest", "cofre");
            // Empty days get the zero style and every day equal to the maximum gets the top
            // colour, so ties all stand out.
            string cls = v == 0 ? " zero" : v == maxDay ? " top" : "";
            // The tooltip sits just above the bar; the 3% floor keeps it above the minimum height
            // of an empty bar.
            sb.Append($"""<div class="col" aria-label="{H(tip)}"><span class="tip" style="bottom:calc({Math.Max(pct, 3)}% + 6px)">{H(tip)}</span><div class="bar{cls}" style="height:{pct}%"></div></div>""");
        }
        int bestDay = byDay.Max();
        // IndexOf returns the first maximum, so among tied days the earliest date is named.
        var bestDayDate = days[byDay.IndexOf(byDay.Max())];
        // The best-day label is left out when the whole window is empty.
        sb.Append($"""
</div><div class="axis"><span>{days[0].ToString(L.T("dd/MM", "d MMM", "dd/MM"), Fr)}</span>{(bestDay > 0 ? $"<span>{L.T("meilleur jour", "best day", "mejor día")} : {bestDayDate.ToString(L.T("dd/MM", "d MMM", "dd/MM"), Fr)} · {L.Count(bestDay, "coffre", "chest", "cofre")}</span>" : "")}<span>{L.T("aujourd'hui", "today", "hoy")}</span></div></div></section>
""");

        // Par type de coffre.
        var byKind = matches.SelectMany(m => m.Chests).GroupBy(c => ChestKinds.Canonical(c.Kind)).OrderByDescending(g => g.Count()).ToList();
        // Widest group used to scale the meters; the floor of 1 keeps the division defined.
        int maxK = Math.Max(1, byKind.Count > 0 ? byKind.Max(g => g.Count()) : 1);

        sb.Append($"""
<div class="two"><section><h2 class="pirate">{L.T("Par type de coffre", "By chest type", "Por tipo de cofre")}</h2><div class="card"><table>
""");

        // Groups are the canonical chest kinds, ordered by count, and each becomes a table row
        // with a colour swatch and a meter.
        foreach (var g in byKind)
        {
            // Unknown kinds fall back to the same colour as "Autre coffre".
            string color = KindColor.GetValueOrDefault(g.Key, "#9a8f7a");
            // Meter width relative to the largest group, never below 2% so small groups stay
            // visible. For example, 3 of a maximum of 60 gives 5%.
            int w = Math.Max(2, (int)Math.Round(100.0 * g.Count() / maxK));
            sb.Append($"""<tr><td><span class="sw" style="background:{color}"></span>{H(L.Name(g.Key))}</td><td style="width:150px"><span class="meter"><i style="width:{w}%;background:{color}"></i></span></td><td class="n num big">{g.Count().ToString("N0", Fr)}</td></tr>""");
        }
        // Destroyed chests are already part of the per-kind counts; this only adds a note below
        // the table.
        int destroyed = matches.Sum(m => m.Chests.Count(c => c.Destroyed));
        var itemLines = new List<string>();
        if (destroyed > 0)
            itemLines.Add(L.T(
                "dont " + destroyed.ToString("N0", Fr) + " détruits (cassés au lieu d'être ouverts)",
                "of which " + destroyed.ToString("N0", Fr) + " destroyed (broken instead of opened)",
                "de ellos, " + destroyed.ToString("N0", Fr) + " destruidos (rotos en lugar de abiertos)"));
        // Uses a match's OtherInteractions when it has any; otherwise it builds the two entries
        // from AmmoBoxesOpened and OtherContainersOpened. Entries are then merged by label across
        // matches, zero totals are dropped, and the rest are sorted by count.
        foreach (var (kind, count) in matches
            .SelectMany<MatchRecord, KeyValuePair<string, int>>(m => m.OtherInteractions.Count > 0
                ? m.OtherInteractions
                : new Dictionary<string, int> { ["Caisse de munitions"] = m.AmmoBoxesOpened, ["Autre conteneur"] = m.OtherContainersOpened })
            .GroupBy(kv => kv.Key)
            .Select(g => (Label: g.Key, Count: g.Sum(kv => kv.Value)))
            .Where(x => x.Count > 0)
            .OrderByDescending(x => x.Count))
        {
            // These rows are labelled as outside the total and have no meter.
            sb.Append($"""<tr class="items"><td>{H(L.Name(kind))} {L.T("(hors total)", "(not in the total)", "(fuera del total)")}</td><td></td><td class="n num">{count.ToString("N0", Fr)}</td></tr>""");
        }
        sb.Append("</table>");
        // Only the destroyed note can fill itemLines, so this block appears only when at least one
        // chest was destroyed.
        if (itemLines.Count > 0)
            sb.Append("<div class=\"items\" style=\"padding:10px 0 8px\">" + string.Join(" · ", itemLines) + "</div>");
        sb.Append("</div></section>");

        // Treasure sources.
        var found = matches.SelectMany(m => m.TreasureFinds.Select(f => (Match: m, Find: f, Shared: false))).ToList();
        // Team finds are kept apart from the player's own finds and flagged Shared, which decides
        // their styling and "By" cell later.
        var shared = matches.SelectMany(m => m.TeamTreasureFinds.Select(f => (Match: m, Find: f, Shared: true))).ToList();

        sb.Append($"""
<section><h2 class="pirate">{L.T("D'où viennent tes trésors", "Where your treasures come from", "De dónde vienen tus tesoros")}</h2><div class="card"><table>
""");
        // The empty message depends only on the player's own finds, so it appears even when team
        // finds exist.
        if (found.Count == 0)
            sb.Append($"""<tr><td class="items">{L.T("Pas encore de trésor.", "No treasure yet.", "Todavía ningún tesoro.")}</td></tr>""");

        // Groups own finds by source label. Whether a group is shown as low reliability comes from
        // its first find only.
        foreach (var g in found.GroupBy(r => r.Find.SourceLabel).OrderByDescending(g => g.Count()))
        {
            bool secure = g.First().Find.SourceIsChest;
            sb.Append(secure
                ? $"<tr><td>{H(g.Key)}</td><td class=\"n num big\">{g.Count()}</td></tr>"
                : $"<tr class=\"unusual\"><td class=\"warn\">{H(g.Key)} <span style=\"font-size:12px\">· {L.T("fiabilité faible", "low reliability", "fiabilidad baja")}</span></td><td class=\"n num big warn\">{g.Count()}</td></tr>");
        }

        sb.Append("</table></div>");
        // Every own find whose source is not a chest is counted for the warning box, whatever its
        // group.
        var unusual = found.Where(r => !r.Find.SourceIsChest).ToList();
        if (unusual.Count > 0)
        {
            // L.Count picks the singular or plural form for the active language from six variants.
            string word = L.Count(unusual.Count, "trésor obtenu", "trésors obtenus", "treasure", "treasures", "tesoro obtenido", "tesoros obtenidos");
            sb.Append(
                $"""<div class="flag"><svg width="18" height="18" viewBox="0 0 24 24" aria-hidden="true" style="flex:none;margin-top:2px"><path d="M5 21V4M5 4h11l-2 4 2 4H5" fill="none" stroke="#ff8a6a" stroke-width="2" stroke-linejoin="round"/></svg><span>""" +
                L.T("<b>" + word + " attribués à d\'autres interactions.</b> L\'origine reste incertaine : l\'interaction la plus proche ne prouve pas la provenance. Ces récompenses restent dans le total enregistré.",
                    "<b>" + word + " attributed to other interactions.</b> Origin is uncertain: the nearest interaction does not prove where a reward came from. These rewards remain in the recorded total.",
                    "<b>" + word + " atribuidos a otras interacciones.</b> Origen sin verificar: la interacción más cercana no prueba su procedencia. Estas recompensas se conservan en el total registrado.") + "</span></div>");
        }
        // Also closes the two-column block opened before the chest-type table.
        sb.Append("</section></div>");

        // Trésors trouvés, avec en option ceux estimés pour l'équipe.
        if (found.Count > 0 || shared.Count > 0)
        {
            // The count in the heading is the player's own treasures; team finds are announced
            // only on the toggle.
            sb.Append($"""<section><div class="head"><h2 class="pirate">{L.T("Trésors trouvés", "Treasures found", "Tesoros encontrados")} · <span class="num">{treasures}</span></h2>""");
            // The checkbox exists only when there are team finds; the footer script looks it up by
            // the showteam id and copes with it being absent.
            if (shared.Count > 0)
                sb.Append($"""<label class="teamtoggle"><input type="checkbox" id="showteam"> {L.T($"Afficher aussi l\'équipe (+{shared.Count}, estimation)", $"Also show the team (+{shared.Count}, estimate)", $"Mostrar también el equipo (+{shared.Count}, estimación)")}</label>""");
            sb.Append($"""</div><div class="card"><table><tr><th>{L.T("Partie", "Match", "Partida")}</th><th>{L.T("Trésor", "Treasure", "Tesoro")}</th><th>{L.T("Obtenu à", "Obtained at", "Momento")}</th><th>{L.T("Source", "Source", "Origen")}</th><th>{L.T("Par", "By", "Por")}</th></tr>""");
            // Newest match first; within a match, by time obtained, with unknown times sorted as 0
            // so they come first.
            foreach (var r in found.Concat(shared).OrderByDescending(r => When(r.Match)).ThenBy(r => r.Find.ObtainedAtSeconds ?? 0))
            {
                // Exact times are printed as a clock, estimated ones get an "around" prefix, and a
                // missing time shows "?".
                string clock = r.Find.ObtainedAtSeconds is float sec
                    ? (r.Find.TimeExact ? Pretty.Clock(sec) : L.T("vers", "around", "hacia los") + " " + Pretty.Clock(sec))
                    : "?";

                string source;
                // The branch order matters: a team find with no named teammate is described as out
                // of sight even when its source is not a chest.
                if (r.Shared && string.IsNullOrEmpty(r.Find.Teammate))
                    // Shared treasure with no known teammate: the chest opened out of our view.
                    source = "<span class=\"items\">" + L.T("coffre hors de ta vue", "chest out of your sight", "cofre fuera de tu vista") + "</span>";
                else if (!r.Find.SourceIsChest)
                    source = $"<span class=\"warn\">{H(r.Find.SourceLabel)} · {L.T("fiabilité faible", "low reliability", "fiabilidad baja")}</span>";
                else
                    source = H(r.Find.SourceLabel)
                          + (r.Find.OriginDirectlyObserved ? "" : " <span class=\"items\">(" + Pretty.Likely + ")</span>");

                // Team rows show the teammate's encoded name, or a generic label when none is
                // known.
                string by = r.Shared
                    ? TeamIcon + (string.IsNullOrEmpty(r.Find.Teammate) ? L.T("un coéquipier", "a teammate", "un compañero") : H(r.Find.Teammate))
                    : L.T("toi", "you", "tú");

                // Team rows carry the team class, so they stay hidden until the toggle is on. Own
                // finds from non-chest sources are highlighted as unusual.
                string cls = r.Shared ? " class=\"team\"" : (r.Find.SourceIsChest ? "" : " class=\"unusual\"");
                // Two gold stars for golden-chest finds, one star otherwise, matching the legend
                // in the footer.
                string item = r.Find.FromGoldenChest ? "<span class=\"gold\">★★</span>" : "<span class=\"star\">★</span>";
                sb.Append($"""<tr{cls}><td class="nw num items">{L.DateTimeShort(When(r.Match))}</td><td>{item} <b>{H(r.Find.DisplayName)}</b></td><td class="nw num">{clock}</td><td>{source}</td><td class="by">{by}</td></tr>""");
            }
            sb.Append("</table></div></section>");
        }

        sb.Append($"""
<section><h2 class="pirate">{L.T("Dernières parties", "Latest matches", "Últimas partidas")}</h2><div class="card"><table><tr><th>{L.T("Date", "Date", "Fecha")}</th><th>{L.T("Mode", "Mode", "Modo")}</th><th>{L.T("Place", "Placement", "Puesto")}</th><th style="text-align:right">{L.T("Coffres", "Chests", "Cofres")}</th><th>{L.T("Trésor", "Treasure", "Tesoro")}</th></tr>
""");
        // At most the 100 newest matches are listed; the totals above still cover every match.
        foreach (var m in matches.Take(100))
        {
            // Own finds are separated by <br>. Each team find is wrapped in a team span that
            // carries its own leading <br>, except the first when there are no own finds, so
            // hidden team entries leave no stray line break.
            string cell = string.Join("<br>", m.TreasureFinds.Select(f => $"<span class=\"{(f.FromGoldenChest ? "gold" : "star")}\">{(f.FromGoldenChest ? "★★" : "★")} {H(f.DisplayName)}</span>"))
                        + string.Concat(m.TeamTreasureFinds.Select((f, i) => $"<span class=\"team\">{(i == 0 && m.TreasureFinds.Count == 0 ? "" : "<br>")}{TeamIcon} ★ {H(f.DisplayName)}</span>"));
            // A first place gets the gold highlight on the placement cell.
            bool first = m.Placement == 1;

            sb.Append($"""<tr><td class="nw num items">{L.DateTimeShort(When(m))}</td><td>{H(Pretty.Playlist(m.Playlist))}</td><td class="nw num"{(first ? " style=\"color:#FFC857;font-weight:700\"" : "")}>{H(Pretty.Placement(m))}</td><td class="n num big">{m.ChestsOpened}</td><td class="items">{cell}</td></tr>""");
        }
        sb.Append("</table></div></section>");

        // Small levier : afficher ou non les tresors trouves par l'equipe.
        string script = "<script>(function(){var k='chestcounter-showteam',b=document.getElementById('showteam');"
            + "var on=false;try{on=localStorage.getItem(k)==='1'}catch(e){}"
            + "function set(v){document.body.classList.toggle('showteam',v);if(b)b.checked=v}"
            + "set(on);if(b)b.addEventListener('change',function(){set(b.checked);"
            + "try{localStorage.setItem(k,b.checked?'1':'0')}catch(e){}})})();</script>";
        // The footer legend explains the star and team markers. The inline script is appended
        // after it, so it runs after the checkbox is already in the page. The script restores the
        // toggle from localStorage, applies showteam to body, and saves changes; storage errors
        // are caught so the toggle still works in the page.
        sb.Append(L.T(
            "<footer>Compte les coffres que tu as ouverts ou détruits toi-même, d\'après tes replays (« rediffusions » dans Fortnite), analysés après chaque partie. Les caisses de munitions et de nourriture ne sont pas comptées. "
            + "★★ = coffre doré de la chasse au trésor, détecté de façon certaine. "
            + "★ = trésor reçu grâce à un de tes coffres (moment exact), nommé quand l\'objet est identifiable. "
            + "L\'icône équipe marque un trésor trouvé par un coéquipier (estimation : déduit des trésors que tu reçois sans avoir ouvert de coffre, car la chasse au trésor les partage avec toute l\'équipe) ; il n\'entre pas dans tes totaux.</footer>",
            "<footer>Counts the chests you opened or destroyed yourself, from your replays, analyzed after each match. Ammo boxes and food boxes are not counted. "
            + "★★ = golden treasure hunt chest, detected for sure. "
            + "★ = treasure received from one of your own chests (exact moment), named when the item can be identified. "
            + "The team icon marks a treasure found by a teammate (estimate: deduced from the treasures you receive without opening a chest, as the treasure hunt shares them with the whole team); it is not in your totals.</footer>",
            "<footer>Cuenta los cofres que has abierto o destruido tú mismo, a partir de tus repeticiones, analizadas después de cada partida. Las cajas de munición y de comida no se cuentan. "
            + "★★ = cofre dorado de la búsqueda del tesoro, detectado con seguridad. "
            + "★ = tesoro recibido de uno de tus cofres (momento exacto), con nombre cuando el objeto se puede identificar. "
            + "El icono de equipo marca un tesoro encontrado por un compañero (estimación: deducido de los tesoros que recibes sin abrir un cofre, ya que la búsqueda del tesoro los comparte con todo el equipo); no cuenta en tus totales.</footer>")).Append(script);
        // Closes the main, body and html elements opened in the header block.
        sb.Append("</main></body></html>");
        return sb.ToString();
    }

    /// <summary>Bandeau d'analyse en cours, ou vide s'il n'y a rien a montrer.</summary>
    static string LoadingCard(ScanProgress? p)
    {
        // Without an active scan there is no card, and the page falls back to the slower refresh
        // chosen in Report.
        if (p is null)
            return "";
        // Progress percentage, 0 when the total is unknown. For example, 3 of 8 replays gives
        // 37.5, which rounds to 38.
        int pct = p.Total > 0 ? (int)Math.Round(100.0 * p.Done / p.Total) : 0;
        return L.T(
            $"<div class=\"loading\"><div class=\"spin\"></div><div class=\"grow\">"
            + $"<b>Analyse de tes replays… {p.Done} / {p.Total}</b>"
            + $"<div class=\"pbar\"><i style=\"width:{pct}%\"></i></div>"
            + $"<span class=\"muted\">Cette page se met à jour toute seule : les chiffres ci-dessous augmentent au fil de la lecture des replays.</span></div></div>",
            $"<div class=\"loading\"><div class=\"spin\"></div><div class=\"grow\">"
            + $"<b>Analyzing your replays… {p.Done} / {p.Total}</b>"
            + $"<div class=\"pbar\"><i style=\"width:{pct}%\"></i></div>"
            + $"<span class=\"muted\">This page updates by itself: the numbers below grow as the replays are read.</span></div></div>",
            $"<div class=\"loading\"><div class=\"spin\"></div><div class=\"grow\">"
            + $"<b>Analizando tus repeticiones… {p.Done} / {p.Total}</b>"
            + $"<div class=\"pbar\"><i style=\"width:{pct}%\"></i></div>"
            + $"<span class=\"muted\">Esta página se actualiza sola: las cifras de abajo aumentan a medida que se leen las repeticiones.</span></div></div>");
    }

    /// <summary>Les autres profils de ce PC — un petit rappel sous l'en-tête.</summary>
    static string ProfilesLine(IReadOnlyList<Profile> profiles, string player)
    {
        // Profiles are compared with the displayed player name by exact string equality; the names
        // that remain are HTML-encoded.
        var others = profiles.Where(p => p.Name != player).Select(p => H(p.Name)).ToList();
        if (others.Count == 0)
            return "";
        // Nothing is shown when every profile matches the current player or the list is empty.
        return $"<div class=\"profiles muted\">{L.T("Autres profils sur ce PC : ", "Other profiles on this PC: ", "Otros perfiles en este PC: ")}{string.Join(", ", others)} · {L.T("« Changer de profil » dans le compteur", "\"Switch profile\" in the counter", "«Cambiar de perfil» en el contador")}</div>";
    }

    /// <summary>Écrit l'overlay, ou le confie à OverlayWriter s'il est posé.
    /// Silencieux si l'écriture échoue.</summary>
    public static void WriteOverlay(Store store, OverlayView view)
    {
        // Exceptions are swallowed here, including any thrown by the OverlayWriter hook.
        try
        {
            // When a hook is set it replaces the default file write entirely, and nothing is
            // written to OverlayPath.
            if (OverlayWriter is not null)
            {
                OverlayWriter(store, view);
                return;
            }

            WriteAtomic(store.OverlayPath, Overlay(view));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Small overlay page with a transparent background that reloads every 10 seconds. Rows use
    /// display:contents so each label and value land in the two columns of the rows grid.
    /// </summary>
    public static string Overlay(OverlayView v)
    {
        var rows = new StringBuilder();
        // Rows flagged as treasure get the t class, which colours their value.
        foreach (var r in v.Rows)
            rows.Append(
                $"<div class=\"row{(r.Treasure ? " t" : "")}\"><span>{H(r.Label)}</span><b>{H(r.Value)}"
                + $"{(r.Detail is null ? "" : " <small>" + H(r.Detail) + "</small>")}</b></div>");

        // Uses a $$ raw string, so single braces in the CSS stay literal and interpolations are
        // written with double braces. A null Current shows a dash in the dimmed none style, and
        // CurrentLive switches the number to the live colour.
        return $$"""
            <!doctype html><html lang="{{L.Code}}"><head><meta charset="utf-8"><meta http-equiv="refresh" content="10">
            <title>{{L.T("Overlay coffres", "Chest overlay", "Overlay de cofres")}}</title>
            <style>
            html,body{margin:0;background:transparent;color:#e2e2e8;font:500 16px/1.3 "Segoe UI",system-ui,sans-serif}
            .box{display:inline-block;min-width:260px;padding:14px 18px 12px;border-radius:16px;background:rgba(18,18,22,.86);border:1px solid #3a3a42;text-shadow:0 1px 3px rgba(0,0,0,.6)}
            .head{display:flex;justify-content:space-between;gap:16px;font:700 12px "Segoe UI",sans-serif;letter-spacing:.08em;color:#9696a2}
            .live{color:#60d680}
            .counters{display:flex;align-items:stretch;gap:18px;margin:4px 0 10px}
            .counters>div{display:flex;flex-direction:column}
            .sep{width:1px;background:#2c2c34;margin:8px 0 2px}
            .big{font-size:40px;font-weight:800;line-height:1.1;font-variant-numeric:tabular-nums}
            .total{color:#f2b84b}.cur{color:#6ee096}.none{color:#50505c}
            .cap{font-size:11px;font-weight:600;color:#82828e}
            .rows{border-top:1px solid #2c2c34;padding-top:8px;display:grid;grid-template-columns:auto 1fr;gap:4px 12px}
            .row{display:contents}.row span{font-size:13px;font-weight:600;color:#82828e}.row b{font-weight:500}
            .row.t b{color:#c4a0ff}.row small{font-size:11px;font-weight:600;color:#82828e}
            </style></head><body><div class="box">
            <div class="head"><span>{{L.T("COFFRES", "CHESTS", "COFRES")}}</span>{{(v.Badge is null ? "" : "<span class=\"live\">" + H(v.Badge) + "</span>")}}</div>
            <div class="counters">
              <div><span class="big total">{{H(v.Total)}}</span><span class="cap">total</span></div>
              <div class="sep"></div>
              <div><span class="big {{(v.Current is null ? "none" : v.CurrentLive ? "cur" : "")}}">{{H(v.Current ?? "—")}}</span><span class="cap">{{H(v.CurrentCaption)}}</span></div>
            </div>
            <div class="rows">{{rows}}</div>
            </div></body></html>
            """;
    }

    /// <summary>
    /// One line per match, oldest first, under a header in the active language. Dates use the
    /// invariant culture so the column format does not depend on the language, and each cell goes
    /// through CsvText.Cell.
    /// </summary>
    public static string Csv(TrackerData data)
    {
        var sb = new StringBuilder();
        sb.AppendLine(L.T(
            "date;mode;joueur;place;joueurs;coffres;caisses_munitions;tresors;fichier",
            "date;mode;player;placement;players;chests;ammo_boxes;treasures;file",
            "fecha;modo;jugador;puesto;jugadores;cofres;cajas_municion;tesoros;archivo"));
        foreach (var m in data.Matches.OrderBy(When))
        {
            // All own treasure names of a match share one cell, joined with " + ".
            string finds = string.Join(" + ", m.TreasureFinds.Select(f => f.DisplayName));
            sb.AppendLine(string.Join(";",
                new object?[] { When(m).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                                Pretty.Playlist(m.Playlist), m.PlayerName, m.Placement, m.TotalPlayers,
                                m.ChestsOpened, m.AmmoBoxesOpened, finds, m.ReplayFile }
                .Select(CsvText.Cell)));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Keys are canonical kind names as produced by ChestKinds.Canonical in the chest-type section.
    /// </summary>
    static readonly Dictionary<string, string> KindColor = new()
    {
        ["Coffre"] = "#FFC857",
        ["Coffre rare"] = "#67B7F0",
        ["Coffre enterré"] = "#E8AA79",
        ["Coffre d'esprit (rare)"] = "#9EDDD6",
        ["Coffre des affiches d'esprit"] = "#D7B6FF",
        ["Autre coffre"] = "#9a8f7a",
    };

    /// <summary>
    /// Value, label and sub are inserted without HTML encoding, so callers pass preformatted
    /// numbers, localised text or ready markup such as the &lt;br&gt; in the treasure tile.
    /// </summary>
    internal static string Tile(string value, string label, string? sub = null)
        => $"<div class=\"tile\"><div class=\"v num\">{value}</div><div class=\"l\">{label}</div>{(sub is null ? "" : "<div class=\"s\">" + sub + "</div>")}</div>";
}
