/*
 * Finds replay files in the configured demos folder, decides which ones are finished, parses each
 * on a dedicated background thread, and stores the resulting matches in TrackerData, saving
 * through Store after each change of state. ProcessedFiles maps a key built from name, length and
 * write time to a status string ("skipped", "incomplete", "autre mode", "error: …" or a session
 * id); files with no entry count as unprocessed. Scan passes each unprocessed file through the
 * retry policy and IsReady, runs Process on the ready ones, then prints per-file lines or a batch
 * summary and writes reports. UpdateLive re-parses the replay still being recorded, without
 * saving, to expose LiveMatch. A static lock and the static activeParser let only one parser
 * thread start at a time.
 */
using System.Runtime;
using System.Text;
using Unreal.Core;

namespace ChestCounter;

public sealed class Tracker
{
    private readonly Store _store;
    private readonly Config _config;
    private readonly TrackerData _data;
    /// <summary>
    /// Used only by IsReady, which hands it the path, current length, write time, the clock and
    /// FinalizedQuietPeriod on every Scan that reaches that check.
    /// </summary>
    private readonly ReplayFileStability _stability = new();
    /// <summary>
    /// Per-key retry schedule: Scan trims it to the pending keys and skips keys that are not due,
    /// Process marks keys complete on success or schedules them after a failure.
    /// </summary>
    private readonly ReplayRetryPolicy retries = new();
    /// <summary>
    /// Static, so shared by every Tracker; it keeps pointing at the last started thread, which can
    /// outlive its timeout.
    /// </summary>
    private static Thread? activeParser;
    /// <summary>
    /// Full path of the replay treated as the running match, or null when there is none; IsLive is
    /// derived from it.
    /// </summary>
    private string? _liveFile;
    public bool WriteReports { get; set; } = true;
    public bool HasRetries => retries.HasPending;

    /// <summary>Advances whenever the stored matches change.</summary>
    public long Revision { get; private set; }
    /// <summary>
    /// Set when archiving a counted replay fails and cleared by the next successful archive.
    /// </summary>
    public string? ArchiveWarning { get; private set; }
    public bool CompactAfterAnalysis { get; set; } = true;
    /// <summary>
    /// True while an earlier parser thread, possibly one that overran its timeout, is still
    /// running; Analyze refuses new work during that time.
    /// </summary>
    public bool ParserBlocked => activeParser?.IsAlive ?? false;

    /// <summary>
    /// Removes "error:" entries only for files still in the folder, so the next Scan sees them as
    /// unprocessed again; entries for vanished files stay. Returns how many were cleared.
    /// </summary>
    public int RetryFailedFiles()
    {
        HashSet<string> keys = ReplayFiles().Select(FileKey).ToHashSet(StringComparer.Ordinal);
        // The "error:" prefix matches the "error: " status that Process writes when it gives up on
        // a file.
        List<string> retryNames = _data.ProcessedFiles.Where(pair => keys.Contains(pair.Key) && pair.Value.StartsWith("error:", StringComparison.Ordinal)).Select(pair => pair.Key).ToList();
        foreach (string key in retryNames)
        {
            _data.ProcessedFiles.Remove(key);
        }

        // The retry schedule is reset even when no entry was removed; data is saved only when
        // something changed.
        retries.Reset();
        if (retryNames.Count > 0)
        {
            _store.SaveData(_data);
        }
        return retryNames.Count;
    }

    /// <summary>
    /// Invoked once per Scan, just before the first file is analyzed, and only if at least one file
    /// is ready.
    /// </summary>
    public Action? AnalysisStarting { get; set; }

    /// <summary>
    /// Length at the last successful live parse; -1 means none yet, so any real length differs from
    /// it.
    /// </summary>
    private long _liveSize = -1;
    /// <summary>
    /// Time of the last live parse attempt, successful or not; MinValue makes the first attempt
    /// immediate.
    /// </summary>
    private DateTime _liveParsedUtc = DateTime.MinValue;
    /// <summary>
    /// Wait for a finalized replay whose header lacks its key (see the last branch of IsReady).
    /// </summary>
    private static readonly TimeSpan QuietPeriod = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Stability window handed to the stability tracker, and the minimum age of a finalized replay
    /// that has its key.
    /// </summary>
    private static readonly TimeSpan FinalizedQuietPeriod = TimeSpan.FromSeconds(1);
    /// <summary>
    /// A finalized replay older than this is ready without any stability check.
    /// </summary>
    private static readonly TimeSpan OldReplayAge = TimeSpan.FromMinutes(1);
    /// <summary>
    /// A replay still marked live but untouched for this long is treated as left behind by a crash.
    /// </summary>
    private static readonly TimeSpan AbandonedLiveAge = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Budget for a parse started from Scan; live parses use a shorter 60-second budget.
    /// </summary>
    private static readonly TimeSpan ParseTimeout = TimeSpan.FromMinutes(3);
    /// <summary>
    /// Guards the check of activeParser and the start of a new parser, so two callers cannot both
    /// pass the check.
    /// </summary>
    private static readonly object ParserLock = new();

    public Tracker(Store store, Config config, TrackerData data)
    {
        _store = store;
        _config = config;
        _data = data;
        // Files once skipped as another player's match ("autre joueur") are re-examined.
        foreach (string key in _data.ProcessedFiles.Where(kv => kv.Value.StartsWith("autre joueur", StringComparison.Ordinal)).Select(kv => kv.Key).ToList())
        {
            _data.ProcessedFiles.Remove(key);
        }
    }

    public TrackerData Data => _data;

    /// <summary>
    /// Replay buffers are large arrays, which go on the large object heap; this requests one heap
    /// compaction, runs a full blocking compacting collection and waits for finalizers.
    /// </summary>
    private static void ReleaseMemory()
    {
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, blocking: true, compacting: true);
        GC.WaitForPendingFinalizers();
    }

    /// <summary>
    /// Renaming, growing or rewriting a file yields a new key, so it shows up as unprocessed again;
    /// Process then catches duplicates of the same match through SessionId.
    /// </summary>
    public static string FileKey(FileInfo f) => $"{f.Name}|{f.Length}|{f.LastWriteTimeUtc.Ticks}";

    public IEnumerable<FileInfo> ReplayFiles()
    {
        DirectoryInfo dir = new DirectoryInfo(_config.DemosFolder);
        if (!dir.Exists)
        {
            // A missing folder yields no files, so Scan, BacklogCount and UpdateLive all find
            // nothing to do.
            return [];
        }
        // Only the top directory is searched; ordering oldest-first makes Scan analyze matches in
        // the order they were written.
        return dir.EnumerateFiles("*.replay", SearchOption.TopDirectoryOnly).OrderBy(f => f.LastWriteTimeUtc);
    }

    /// <summary>
    /// Lazy: each enumeration lists the folder again and checks the current ProcessedFiles.
    /// </summary>
    public IEnumerable<FileInfo> UnprocessedFiles() =>
        ReplayFiles().Where(f => !_data.ProcessedFiles.ContainsKey(FileKey(f)));

    /// <summary>An in-progress replay is excluded from the count until it is finished.</summary>
    public int BacklogCount() =>
        UnprocessedFiles().Count(f => ReplayHeaderProbe.IsLive(f.FullName) != true);

    /// <summary>Remember files the player chose not to import, so they're no longer offered.</summary>
    public void MarkSkipped(IEnumerable<FileInfo> files)
    {
        // Overwrites whatever status the file had. "skipped" is the one status UpgradeIfNeeded
        // keeps, so these files stay hidden after an analyzer upgrade.
        foreach (FileInfo f in files)
        {
            _data.ProcessedFiles[FileKey(f)] = "skipped";
        }
        // Saved even when the sequence was empty.
        _store.SaveData(_data);
    }

    /// <summary>
    /// Cleared at the start of each Scan and set whenever a file is left waiting, whether by the
    /// retry schedule, IsReady or Process.
    /// </summary>
    public bool HasPending { get; private set; }
    /// <summary>
    /// Cleared at the start of each Scan; IsReady sets it when a finalized replay that still has
    /// its key is waiting out the short quiet period.
    /// </summary>
    public bool IsFinishing { get; private set; }

    /// <summary>Analyze replay files that are fully written; ignore the one that's still recording a live match.</summary>
    /// <param name="ignoreQuietPeriod">Process even very recent files (used when the game is closed, so every replay gets analyzed).</param>
    public int Scan(bool ignoreQuietPeriod = false)
    {
        HasPending = false;
        IsFinishing = false;
        List<FileInfo> ready = new List<FileInfo>();

        List<FileInfo> pending = UnprocessedFiles().ToList();
        // Drops retry state for keys that are no longer pending, such as files since processed,
        // renamed or deleted.
        retries.Retain(pending.Select(FileKey).ToHashSet(StringComparer.Ordinal));
        foreach (FileInfo f in pending)
        {
            // A key that is not yet due is skipped before touching the file and keeps the scan
            // marked as pending.
            if (!retries.IsDue(FileKey(f), DateTime.UtcNow))
            {
                HasPending = true;
                continue;
            }
            // The FileInfo was captured during enumeration; refreshing picks up the current length
            // and write time. A file deleted in the meantime is dropped without marking anything
            // pending.
            f.Refresh();
            if (!f.Exists)
            {
                continue;
            }
            if (!IsReady(f, ignoreQuietPeriod))
            {
                HasPending = true;
                continue;
            }
            ready.Add(f);
        }

        // With nothing ready, no callback fires and no report is written.
        if (ready.Count == 0)
        {
            return 0;
        }

        AnalysisStarting?.Invoke();

        // Two or more files get a progress bar and one summary at the end; a single file gets
        // detailed console lines instead.
        bool showProgress = ready.Count >= 2;
        // Used after the batch to raise NewProfilesFound when the batch takes the data from fewer
        // than two profiles to two or more.
        int profilesBefore = Profiles.List(_data).Count;
        ProgressBar? bar = showProgress ? new ProgressBar(L.T("Analyse des replays", "Analyzing replays", "Analizando repeticiones"), ready.Count) : null;

        List<Outcome> outcomes = new List<Outcome>();

        for (int i = 0; i < ready.Count; i++)
        {
            FileInfo f = ready[i];
            if (showProgress)
            {
                bar!.Update(i, f.Name);
                // Reports are rewritten before each file with i being the index about to be
                // analyzed, so they show how far the batch has got.
                ReportWriter.Progress = new ScanProgress(i, ready.Count);
                if (WriteReports)
                {
                    ReportWriter.WriteAll(_store, _config, _data);
                }
            }
            else
            {
                Console.ForegroundColor = ConsoleColor.DarkGray;
                // Integer division by 1024 first, then floating division: 5,000,000 bytes → 4882 →
                // 4.767…, printed as "4.8".
                string size = (f.Length / 1024 / 1024d).ToString("F1", L.Culture);
                // A file written less than two minutes ago is announced as the match that just
                // ended; older ones are announced by name.
                Console.WriteLine(DateTime.UtcNow - f.LastWriteTimeUtc < TimeSpan.FromMinutes(2)
                    ? L.T($"[{DateTime.Now:HH:mm:ss}] Partie terminée : analyse du replay ({size} Mo)…", $"[{DateTime.Now:HH:mm:ss}] Match over: analyzing the replay ({size} MB)…", $"[{DateTime.Now:HH:mm:ss}] Partida terminada: analizando la repetición ({size} MB)…")
                    : L.T($"[{DateTime.Now:HH:mm:ss}] Analyse de {f.Name} ({size} Mo)…", $"[{DateTime.Now:HH:mm:ss}] Analyzing {f.Name} ({size} MB)…", $"[{DateTime.Now:HH:mm:ss}] Analizando {f.Name} ({size} MB)…"));
                Console.ResetColor();
            }
            Outcome outcome = Process(f);
            outcomes.Add(outcome);
            if (!showProgress)
            {
                PrintOutcome(outcome);
            }
        }

        if (showProgress)
        {
            // Brings the bar to the full count before clearing it, and resets Progress so later
            // reports stop showing a scan.
            bar!.Update(ready.Count);
            bar.Clear();
            ReportWriter.Progress = null;
            PrintBatchSummary(outcomes);
            if (profilesBefore < 2 && Profiles.List(_data).Count >= 2)
            {
                // Only set here, and only in batch mode; nothing in this class clears it.
                NewProfilesFound = true;
            }
        }

        int gained = outcomes.Count(o => o.Match != null);
        // After a batch, reports are written even with no match gained, so they drop the progress
        // state cleared above.
        if (WriteReports && (gained > 0 || showProgress))
        {
            ReportWriter.WriteAll(_store, _config, _data);
        }

        return gained;
    }

    public bool NewProfilesFound { get; set; }

    /// <summary>
    /// Decision by header state and age. Live: ready only after 10 minutes untouched, even when
    /// ignoreQuietPeriod is set. Finalized and (ignoreQuietPeriod or older than 1 minute): ready at
    /// once. Otherwise the file must also be stable: unknown state needs more than 2 minutes of
    /// age, finalized with key at least 1 second, finalized without key more than 10 seconds.
    /// Example: a finalized replay with its key written 30 seconds ago, outside shutdown, waits
    /// only for the stability check.
    /// </summary>
    private bool IsReady(FileInfo file, bool ignoreQuietPeriod)
    {
        bool? live = ReplayHeaderProbe.IsLive(file.FullName);
        TimeSpan age = DateTime.UtcNow - file.LastWriteTimeUtc;
        if (live == true)
        {
            // A live replay is still being recorded, unless Fortnite crashed and left it behind.
            // Keep a generous quiet period because pausing/resuming a live match can create a real
            // gap inside its still-open file.
            return age > AbandonedLiveAge;
        }
        if (live == false && (ignoreQuietPeriod || age > OldReplayAge))
        {
            // Complete finalized replay: no need to wait for a quiet period.
            return true;
        }
        // Reached only when the file is not live or its state is unknown, so live files never feed
        // the stability tracker.
        bool stable = _stability.Observe(file.FullName, file.Length, file.LastWriteTimeUtc, DateTime.UtcNow, FinalizedQuietPeriod);

        if (live == null)
        {
            return stable && age > TimeSpan.FromMinutes(2);
        }
        // From here on the header reads as finalized.
        if (!ReplayHeaderProbe.KeyMissing(file.FullName))
        {
            IsFinishing = true;
            return stable && age >= FinalizedQuietPeriod;
        }
        return stable && age > QuietPeriod;
    }

    /// <summary>
    /// Process returns exactly one of Match, Skipped or Error per file; PrintOutcome tests them in
    /// the order Error, Skipped, Match.
    /// </summary>
    private sealed record Outcome(MatchRecord? Match = null, bool Updated = false, string? Skipped = null, string? Error = null);

    /// <summary>
    /// Raised by Analyze when a previous parser thread is still alive; Process then leaves the file
    /// pending without logging it or scheduling a retry.
    /// </summary>
    private sealed class ParserOccupiedException : Exception
    {
        public ParserOccupiedException() : base("El lector anterior aún está activo. Reinicia Contador si no termina.") { }
    }

    /// <summary>
    /// Parses one ready file and records its status: incomplete, retry, permanent error, non-Battle
    /// Royale, duplicate session, or a new or replacing match. Every recorded status is saved at
    /// once.
    /// </summary>
    private Outcome Process(FileInfo file)
    {
        string key = FileKey(file);

        // Fortnite closed mid-match: leftover live recording, never gets finalized.
        if (ReplayHeaderProbe.IsLive(file.FullName) == true && ReplayHeaderProbe.KeyMissing(file.FullName))
        {
            _data.ProcessedFiles[key] = "incomplete";
            _store.SaveData(_data);
            return new Outcome(Skipped: L.T("replay incomplet (Fortnite s'est fermé pendant la partie) : cette partie ne peut pas être comptée", "incomplete replay (Fortnite closed during the match): this match cannot be counted", "repetición incompleta (Fortnite se cerró durante la partida): esta partida no se puede contar"));
        }

        MatchRecord record;
        try
        {
            record = Analyze(file, ParseTimeout);
            retries.Complete(key);
        }
        catch (Exception ex)
        {
            // If HasChanged reports that the file no longer matches the key taken before parsing,
            // the failure is neither logged nor scheduled; the file simply stays unprocessed.
            if (ReplayFileStability.HasChanged(file, key))
            {
                HasPending = true;
                return new Outcome(Skipped: "Repetición todavía actualizándose; se reintentará.");
            }

            // The worker's failure may be wrapped in an AggregateException; the inner exception
            // carries the useful message.
            Exception detail = ex is AggregateException aggregate ? aggregate.InnerException ?? ex : ex;
            string message = detail.Message;
            if (detail is ParserOccupiedException)
            {
                HasPending = true;
                return new Outcome(Skipped: "El lector anterior todavía está terminando; el archivo sigue pendiente.");
            }

            // Log everything: an unreadable replay after a Fortnite patch is the main field bug
            // report, and the log is what lets it be fixed without asking for the file.
            ErrorLog.Write($"Unreadable replay: {file.FullName} ({file.Length} bytes, {file.LastWriteTime:yyyy-MM-dd HH:mm:ss})", ex);

            // True means another attempt is planned and nothing is recorded; false means giving
            // up, and the file is stored as "error: …", which RetryFailedFiles can later clear.
            if (retries.Schedule(key, detail, DateTime.UtcNow))
            {
                HasPending = true;
                return new Outcome(Skipped: "Fallo temporal de lectura; nuevo intento en unos minutos.");
            }

            _data.ProcessedFiles[key] = "error: " + message;
            _store.SaveData(_data);
            return new Outcome(Error: file.Name + " : " + message);
        }

        // A file that changed while it was being parsed has its result thrown away and is tried
        // again on a later scan.
        if (ReplayFileStability.HasChanged(file, key))
        {
            HasPending = true;
            return new Outcome(Skipped: "La repetición cambió durante el análisis; se reintentará.");
        }

        record.ReplayFile = file.Name;
        // Only Battle Royale matches are archived, and an archive failure does not stop the match
        // from being counted.
        if (_config.ArchiveReplays && record.IsBattleRoyale)
        {
            try
            {
                ReplayArchive.Save(file, Path.Combine(_store.Folder, "ReplayArchive"), key);
                ArchiveWarning = null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ArchiveWarning = "La partida se contó, pero no se pudo guardar su repetición. Revisa el espacio y los permisos.";
                ErrorLog.Write("Local replay archive", ex);
            }
        }
        // A non-Battle Royale result also removes any stored match with the same session, then
        // marks the file "autre mode".
        if (!record.IsBattleRoyale)
        {
            // A record stored by an older analyzer must go too.
            _data.Matches.RemoveAll(m => m.SessionId == record.SessionId);
            Revision++;
            _data.ProcessedFiles[key] = "autre mode";
            _store.SaveData(_data);
            return new Outcome(Skipped: L.T("pas une partie Battle Royale (créatif / autre mode)", "not a Battle Royale match (Creative / other mode)", "no es una partida de Battle Royale (Creativo / otro modo)"));
        }

        // Matching on SessionId catches the same match under a new key. Example: a renamed file
        // analyzed at version 20 when the stored record is also 20 is only mapped to that session,
        // with nothing added.
        MatchRecord? existing = _data.Matches.FirstOrDefault(m => m.SessionId == record.SessionId);
        if (existing != null && existing.AnalyzerVersion >= record.AnalyzerVersion)
        {
            _data.ProcessedFiles[key] = record.SessionId;
            _store.SaveData(_data);
            return new Outcome(Skipped: L.T("partie déjà comptée (même partie, fichier renommé)", "match already counted (same match, renamed file)", "partida ya contada (misma partida, archivo renombrado)"));
        }
        // An older stored record is replaced, but keeps its original AnalyzedAtUtc.
        if (existing != null)
        {
            record.AnalyzedAtUtc = existing.AnalyzedAtUtc;
            _data.Matches.Remove(existing);
        }

        _data.Matches.Add(record);
        Revision++;
        _data.ProcessedFiles[key] = record.SessionId;
        _store.SaveData(_data);

        // The live view is cleared once the file it was showing has been counted.
        if (_liveFile == file.FullName)
        {
            ClearLive();
        }

        // First imported game decides the profile when none is pinned yet.
        if (string.IsNullOrEmpty(_config.Profile))
        {
            _config.Profile = Profiles.Key(record);
            // A failed config save is ignored; the profile stays set in memory for this run.
            try { _store.SaveConfig(_config); } catch { }
        }

        // Updated marks a replacement, which PrintMatch shows with a different symbol.
        return new Outcome(record, Updated: existing != null);
    }

    private void PrintOutcome(Outcome o)
    {
        if (o.Error != null)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(L.T("   Impossible de lire ce replay : " + o.Error, "   Cannot read this replay: " + o.Error, "   No se puede leer esta repetición: " + o.Error));
            Console.ResetColor();
            PrintErrorLogHint();
            return;
        }
        if (o.Skipped != null)
        {
            Console.WriteLine($"   {L.T("Ignoré", "Skipped", "Ignorada")} : {o.Skipped}.");
            return;
        }
        MatchRecord match = o.Match!;
        PrintMatch(match, o.Updated);

        // A match played on another account gets its own profile: say so.
        Profile? shown = Profiles.Current(_data, _config);
        // Only reported when a profile is shown and the match belongs to a different profile key.
        if (shown != null && Profiles.Key(match) != shown.Key)
        {
            Console.ForegroundColor = ConsoleColor.DarkYellow;
            string account = match.PlayerName ?? L.T("compte inconnu", "unknown account", "cuenta desconocida");
            Console.WriteLine(L.T($"   Partie jouée sur un autre compte ({account}) : elle compte pour son propre profil. Profil affiché : {shown.Name} (« Changer de profil » dans le menu).", $"   Match played on another account ({account}): it counts for its own profile. Profile shown: {shown.Name} (\"Switch profile\" in the menu).", $"   Partida jugada con otra cuenta ({account}): cuenta para su propio perfil. Perfil mostrado: {shown.Name} («Cambiar de perfil» en el menú)."));
            Console.ResetColor();
        }
    }

    private void PrintErrorLogHint()
    {
        Console.ForegroundColor = ConsoleColor.DarkGray;
        Console.WriteLine(L.T("   Détails dans " + _store.ErrorLogPath + ". Souvent dû à une mise à jour de Fortnite : signale-le sur " + AppInfo.IssuesUrl,
                              "   Details in " + _store.ErrorLogPath + ". Usually caused by a Fortnite update: report it at " + AppInfo.IssuesUrl,
                              "   Detalles en " + _store.ErrorLogPath + ". Suele deberse a una actualización de Fortnite: avísalo en " + AppInfo.IssuesUrl));
        Console.ResetColor();
    }

    /// <summary>
    /// Sums matches, chests and treasures over the batch; at most five error lines are listed.
    /// </summary>
    private void PrintBatchSummary(List<Outcome> outcomes)
    {
        List<MatchRecord> gained = outcomes.Where(o => o.Match != null).Select(o => o.Match!).ToList();
        int skipped = outcomes.Count(o => o.Skipped != null);
        List<string> errors = outcomes.Where(o => o.Error != null).Select(o => o.Error!).ToList();

        Console.ForegroundColor = ConsoleColor.Green;
        Console.Write("  ✔ " + L.Count(outcomes.Count, "replay analysé", "replays analysés", "replay analyzed", "replays analyzed", "repetición analizada", "repeticiones analizadas"));
        Console.ResetColor();
        Console.Write(L.T(" : ", ": ", ": "));
        Console.ForegroundColor = ConsoleColor.Yellow;
        Console.Write(L.Count(gained.Count, "partie", "parties", "match", "matches", "partida", "partidas") + ", " + L.Count(gained.Sum(m => m.ChestsOpened), "coffre", "chest", "cofre"));
        int treasures = gained.Sum(m => m.TreasureFinds.Count);
        if (treasures > 0)
        {
            Console.ForegroundColor = ConsoleColor.Magenta;
            Console.Write(", ★ " + L.Count(treasures, "trésor", "treasure", "tesoro"));
        }
        Console.ResetColor();
        Console.WriteLine();

        if (skipped > 0)
        {
            Console.ForegroundColor = ConsoleColor.DarkGray;
            Console.WriteLine(L.T($"    {skipped} ignoré(s) : modes créatifs, parties déjà comptées ou replays incomplets.", $"    {skipped} skipped: Creative modes, matches already counted or incomplete replays.", $"    {skipped} ignorada(s): modos creativos, partidas ya contadas o repeticiones incompletas."));
            Console.ResetColor();
        }
        if (errors.Count > 0)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(L.T($"    {errors.Count} replay(s) illisible(s) :", $"    {errors.Count} unreadable replay(s):", $"    {errors.Count} repetición(es) ilegible(s):"));
            foreach (string e in errors.Take(5))
            {
                Console.WriteLine("      " + e);
            }
            Console.ResetColor();
            PrintErrorLogHint();
        }
    }

    /// <summary>
    /// The lock is held for the whole parse, up to the timeout, so a second caller waits instead of
    /// failing; the exception is raised only when the thread from an earlier call is still alive
    /// after that call gave up on it.
    /// </summary>
    private MatchRecord Analyze(FileInfo file, TimeSpan timeout)
    {
        lock (ParserLock)
        {
            if (activeParser?.IsAlive == true)
            {
                throw new ParserOccupiedException();
            }

            return AnalyzeExclusive(file, timeout);
        }
    }

    /// <summary>
    /// Reads the whole file into memory, parses it on a background thread and waits up to the
    /// timeout; the worker writes result or failure, which are read only after Join has returned
    /// true.
    /// </summary>
    private MatchRecord AnalyzeExclusive(FileInfo file, TimeSpan timeout)
    {
        // Fortnite may still hold its own replay stream open: share read, write and delete.
        // Read the bytes through our own stream so the object handed to the worker shares
        // no handle with anything.
        byte[] bytes;
        // The sharing flags let the file be opened while the game still holds it open for writing.
        using (FileStream source = new FileStream(file.FullName, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete))
        {
            bytes = ReplayLimits.ReadInput(source);
        }

        // Failures may arrive wrapped in an AggregateException whose InnerException carries
        // the real message, hence the unpacking at the failure site.
        // Run it on its own thread so the timeout applies from the start: a wedged
        // parser can no longer hold the whole app hostage.
        MatchRecord? result = null;
        Exception? failure = null;
        // The worker disposes this source in its finally block, which is why a late Cancel below
        // catches ObjectDisposedException.
        CancellationTokenSource cancellation = new();
        Thread parser = new(() =>
        {
            try
            {
                using MemoryStream input = new(bytes, writable: false);
                result = new ReplayAnalyzer { Cancellation = cancellation.Token }.Analyze(input, file.Name, "");
            }
            catch (Exception ex)
            {
                failure = ex;
            }
            finally
            {
                cancellation.Dispose();
            }
        })
        { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "ReplayAnalysis" };

        // Set before Start and never cleared; once the thread ends, IsAlive is false and new
        // parses may begin.
        activeParser = parser;
        parser.Start();
        // After the timeout the thread is asked to cancel and given one more second, then
        // TimeoutException is thrown while the thread may still be running. Being a background
        // thread, it does not keep the process alive.
        if (!parser.Join(timeout))
        {
            // The token asks the parser itself to stop. One parser thread at a time
            // (activeParser): new files wait instead of piling up threads behind a wedged one.
            try { cancellation.Cancel(); } catch (ObjectDisposedException) { }
            parser.Join(TimeSpan.FromSeconds(1));
            throw new TimeoutException(L.T("analyse trop longue", "analysis took too long", "análisis demasiado largo"));
        }

        // The lambda captures this same variable, and the thread is still referenced through
        // activeParser, so resetting it is what lets the collection below reclaim the file buffer.
        bytes = Array.Empty<byte>();
        if (CompactAfterAnalysis)
        {
            ReleaseMemory();
        }
        if (failure != null)
        {
            // Rethrows the worker's exception with its original stack trace, so Process sees the
            // same exception the parser raised.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }
        return result!;
    }

    /// <summary>The game in progress, if Fortnite is recording a replay right now.</summary>
    public MatchRecord? LiveMatch { get; private set; }

    public bool IsLive => _liveFile != null;

    /// <summary>
    /// _liveParsedUtc is kept, so the parse interval carries over to the next live file.
    /// </summary>
    private void ClearLive()
    {
        _liveFile = null;
        _liveSize = -1;
        LiveMatch = null;
    }

    /// <summary>
    /// If Fortnite is recording a replay right now, reads it so far, without saving anything:
    /// the match is still running. Next ticks refresh the count, which makes the chest counter
    /// go up in real time.
    /// </summary>
    public bool UpdateLive()
    {
        // Locate the game in progress (Fortnite is writing a live replay).
        FileInfo? live = UnprocessedFiles()
            .Where(f => DateTime.UtcNow - f.LastWriteTimeUtc < TimeSpan.FromMinutes(3))
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .FirstOrDefault(f => ReplayHeaderProbe.IsLive(f.FullName) == true);

        if (live == null)
        {
            // The game is over (or failed): drop a stale live match.
            if (_liveFile != null && (!File.Exists(_liveFile) || DateTime.UtcNow - File.GetLastWriteTimeUtc(_liveFile) > TimeSpan.FromMinutes(5)))
            {
                ClearLive();
                return true;
            }
            return false;
        }

        bool changed = false;
        // A different live file starts a fresh live view, announced once.
        if (live.FullName != _liveFile)
        {
            ClearLive();
            _liveFile = live.FullName;
            changed = true;
            Console.ForegroundColor = ConsoleColor.DarkGray;
            Console.WriteLine(L.T($"[{DateTime.Now:HH:mm:ss}] Partie en cours… (ses coffres seront comptés à la fin)", $"[{DateTime.Now:HH:mm:ss}] Match in progress… (its chests will be counted at the end)", $"[{DateTime.Now:HH:mm:ss}] Partida en curso… (sus cofres se contarán al final)"));
            Console.ResetColor();
        }

        // With live updates off, or without the header key, the file is only tracked and never
        // parsed.
        if (!_config.LiveUpdate || ReplayHeaderProbe.KeyMissing(live.FullName))
        {
            return changed;
        }

        // The interval never drops below 10 seconds: a setting of 5 becomes 10, and 30 stays 30.
        TimeSpan interval = TimeSpan.FromSeconds(Math.Max(10, _config.LiveIntervalSeconds));
        // Skips the parse when the file has not grown since the last successful parse or the
        // interval has not elapsed.
        if (live.Length == _liveSize || DateTime.UtcNow - _liveParsedUtc < interval)
        {
            return changed;
        }

        MatchRecord? progress;
        try
        {
            // The replay is growing under the parse: exceeding the shorter timeout ends this
            // pass, to be retried on a later tick.
            progress = Analyze(live, TimeSpan.FromSeconds(60));
            _liveSize = live.Length;
        }
        catch (Exception ex)
        {
            // A failure still stamps the time so the next try waits a full interval; _liveSize is
            // left unchanged so the next try does not depend on the file growing.
            _liveParsedUtc = DateTime.UtcNow;
            string? debug = Environment.GetEnvironmentVariable("CHESTCOUNTER_DEBUG");
            if (debug != null && debug.Length > 0)
            {
                Console.Error.WriteLine($"DBG live parse failed: {ex}");
            }

            return changed;
        }
        _liveParsedUtc = DateTime.UtcNow;

        MatchRecord? previous = LiveMatch;
        LiveMatch = progress;
        // Only a change in chest count, treasure count or in whether a match is present is
        // announced.
        if (previous?.ChestsOpened != LiveMatch?.ChestsOpened
            || previous?.TreasureFinds.Count != LiveMatch?.TreasureFinds.Count
            || previous == null != (LiveMatch == null))
        {
            if (LiveMatch != null)
            {
                Console.ForegroundColor = ConsoleColor.DarkGray;
                Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {L.T("Partie en cours", "Match in progress", "Partida en curso")}: {L.Count(LiveMatch.ChestsOpened, "coffre", "chest", "cofre")}{(LiveMatch.TreasureFinds.Count > 0 ? ", " + L.Count(LiveMatch.TreasureFinds.Count, "trésor", "treasure", "tesoro") : "")}");
                Console.ResetColor();
            }
            return true;
        }
        return changed;
    }

    /// <summary>
    /// Re-analyzes previously-analyzed games if the analyzer version went up (so a parser fix
    /// shows your actual totals immediately). Returns true if something was upgraded.
    /// </summary>
    public bool UpgradeIfNeeded()
    {
        const int currentAnalyzerVersion = 20;
        if (_data.AnalyzerVersion >= currentAnalyzerVersion)
        {
            return false;
        }

        bool hadResults = _data.Matches.Count > 0;

        if (hadResults && File.Exists(_store.DataPath))
        {
            // The backup name carries the target version, and an existing backup is never
            // overwritten.
            string backup = Path.Combine(_store.Folder, $"data.before-analysis-{currentAnalyzerVersion}.json");
            if (!File.Exists(backup))
            {
                File.Copy(_store.DataPath, backup);
            }
        }

        foreach (string key in _data.ProcessedFiles.Where(kv => kv.Value != "skipped").Select(kv => kv.Key).ToList())
        {
            _data.ProcessedFiles.Remove(key);
        }
        _data.AnalyzerVersion = currentAnalyzerVersion;
        _store.SaveData(_data);

        return hadResults;
    }

    private void PrintMatch(MatchRecord m, bool updated)
    {
        // The total covers every stored match with the same profile key, including this one, which
        // Process has already added.
        int total = _data.Matches.Where(x => Profiles.Key(x) == Profiles.Key(m)).Sum(x => x.ChestsOpened);
        // Falls back to the analysis time when the match start is unknown.
        DateTime when = (m.MatchStartUtc ?? m.AnalyzedAtUtc).ToLocalTime();
        Console.ForegroundColor = ConsoleColor.Green;
        Console.Write($"   {(updated ? "↻" : "✔")} {L.T("Partie du", "Match of", "Partida del")} {L.DateTimeShort(when)}");
        Console.ResetColor();
        Console.Write($" ({Pretty.Playlist(m.Playlist)}, {Pretty.Placement(m)}){L.T(" : ", ": ", ": ")}");
        Console.ForegroundColor = ConsoleColor.Yellow;
        int destroyed = m.Chests.Count(c => c.Destroyed);
        Console.Write(L.Count(m.ChestsOpened, "coffre", "chest", "cofre") + (destroyed > 0 ? L.T(" (dont " + L.Count(destroyed, "détruit", "", "") + ")", $" ({destroyed} destroyed)", " (" + L.Count(destroyed, "", "", "destruido") + ")") : ""));
        Console.ResetColor();
        Console.WriteLine("  →  total" + L.T(" : ", ": ", ": ") + L.N(total));
        foreach (TreasureFind t in m.TreasureFinds)
        {
            Console.ForegroundColor = t.FromGoldenChest ? ConsoleColor.Yellow : ConsoleColor.Magenta;
            Console.WriteLine($"   {(t.FromGoldenChest ? "★★" : "★")} {L.T("Trésor obtenu : ", "Treasure obtained: ", "Tesoro obtenido: ")}{t.DisplayName} ({Pretty.Obtained(t)})");
            if (!t.SourceIsChest)
            {
                Console.ForegroundColor = ConsoleColor.Cyan;
                Console.WriteLine(L.T($"   ⚑ Obtenu autrement qu'avec un coffre ({t.SourceLabel}) : fiabilité faible, sans doute une erreur d'analyse", $"   ⚑ Obtained other than from a chest ({t.SourceLabel}): low reliability, probably an analysis mistake", $"   ⚑ Obtenido de otra forma que con un cofre ({t.SourceLabel}): fiabilidad baja, probablemente un error de análisis"));
            }
            Console.ResetColor();
        }
        if (m.TeamTreasureFinds.Count > 0)
        {
            Console.ForegroundColor = ConsoleColor.DarkMagenta;
            Console.WriteLine(L.T("   + " + L.Count(m.TeamTreasureFinds.Count, "trésor trouvé", "trésors trouvés", "", "", "", "") + " par l'équipe (estimation, voir le rapport)", $"   + {L.Count(m.TeamTreasureFinds.Count, "", "", "treasure", "treasures", "", "")} found by the team (estimate, see the report)", $"   + {L.Count(m.TeamTreasureFinds.Count, "", "", "", "", "tesoro encontrado", "tesoros encontrados")} por el equipo (estimación, ver el informe)"));
            Console.ResetColor();
        }
    }

    /// <summary>
    /// Totals cover only the current profile's view; the average is printed only when there is at
    /// least one match, for example 45 chests over 10 matches gives "4.5".
    /// </summary>
    public void PrintSummary()
    {
        Profile? current = Profiles.Current(_data, _config);
        List<MatchRecord> matches = Profiles.View(_data, _config).Matches;
        int total = matches.Sum(m => m.ChestsOpened);
        int tre = matches.Sum(m => m.TreasureFinds.Count);
        StringBuilder sb = new StringBuilder();
        if (current != null)
        {
            sb.Append($"{current.Name}   |   ");
        }
        sb.Append(L.T($"Parties : {L.N(matches.Count)}   |   Coffres : {L.N(total)}   |   Trésors : {L.N(tre)}", $"Matches: {L.N(matches.Count)}   |   Chests: {L.N(total)}   |   Treasures: {L.N(tre)}", $"Partidas: {L.N(matches.Count)}   |   Cofres: {L.N(total)}   |   Tesoros: {L.N(tre)}"));
        if (matches.Count > 0)
        {
            string avg = ((double)total / matches.Count).ToString("F1", L.Culture);
            sb.Append(L.T("   |   Moyenne : " + avg + " / partie", "   |   Average: " + avg + " / match", "   |   Media: " + avg + " / partida"));
        }
        Console.ForegroundColor = ConsoleColor.Cyan;
        Console.WriteLine("  " + sb);
        Console.ResetColor();
    }
}
