/*
 * Main window code-behind for a local chest counter. It watches a replay folder, reads finished
 * replays into match history, writes reports and an overlay, and can optionally show a live
 * on-screen estimate while a match is being recorded. Two dispatcher timers drive the work: one
 * polls presence every 2 seconds and sets `recording`, and one scans for finished replays every
 * second. The single-permit `gate` semaphore serializes every change to `config` and `data` and
 * every save. The flags `closing`, `scanning` and `vm.IsBusy` make handlers return early, so
 * overlapping clicks and timer ticks do nothing instead of waiting in line. On close, `BeginClose`
 * sets `closing` and stops all background work, then `SaveBeforeCloseAsync` waits for the gate and
 * saves.
 */
using ChestCounter;
using Contador.Engine;
using Contador.Engine.Updates;
using Contador.Live;
using Microsoft.Win32;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

namespace Contador;

public partial class MainWindow : Window
{
    /// <summary>
    /// Active live capture session, or null while live counting is off. Snapshot handlers compare
    /// their own session against this field and drop the update when they differ.
    /// </summary>
    private VisualCaptureSession? visualSession;
    /// <summary>
    /// Team names from the latest snapshot. They are cleared whenever the replay or the recording
    /// state changes, so names from one match never show up in the next.
    /// </summary>
    private IReadOnlyList<string> visualNames = Array.Empty<string>();
    /// <summary>
    /// Latest chest estimate from the session. It is shown as "≈ N" only while a session exists and
    /// `recording` is true.
    /// </summary>
    private int visualEstimate;
    /// <summary>
    /// Status text from the latest snapshot. `RefreshLiveMatch` copies it into `vm.VisualStatus`
    /// only while a session exists.
    /// </summary>
    private string visualMessage = "";
    /// <summary>
    /// The `recording` value that `RefreshLiveMatch` last saw. It is used to detect transitions
    /// into and out of a match.
    /// </summary>
    private bool visualMatch;
    /// <summary>
    /// Path of the in-progress replay from the last presence check, or null when there is none.
    /// </summary>
    private string? visualReplay;

    /// <summary>
    /// Called by `CheckPresenceAsync` with the path of the in-progress replay, or null. When the
    /// replay changes, it drops the estimate and names and tells the session there is no match.
    /// `RefreshLiveMatch`, which `CheckPresenceAsync` calls right after, sets the match flag again
    /// from `recording`. Switching from replay A to replay B therefore calls `SetMatch(false)` and
    /// then `SetMatch(true)`.
    /// </summary>
    private void SetVisualRecording(string? activeReplay)
    {
        // The same path, compared without case, or null twice, counts as no change. This lets the
        // estimate survive the presence poll that runs every 2 seconds.
        if (string.Equals(visualReplay, activeReplay, StringComparison.OrdinalIgnoreCase)) return;

        visualReplay = activeReplay;
        visualSession?.SetMatch(false);
        visualEstimate = 0;
        visualNames = Array.Empty<string>();
    }

    /// <summary>
    /// Toggles live counting. A click while a session exists stops it. Otherwise the user must
    /// answer Yes to a consent dialog whose default is No before a session is created.
    /// </summary>
    private void VisualCaptureClick(object sender, RoutedEventArgs e)
    {
        if (visualSession is not null)
        {
            StopVisualCapture();
            return;
        }

        if (MessageBox.Show(this,
            "¿Quieres activar el conteo en tiempo real durante esta ejecución?\n\n" +
            "Se capturan únicamente el área de avisos de experiencia y los nombres del equipo, " +
            "solo con Fortnite en primer plano y una partida detectada. Windows reconoce el texto " +
            "en tu PC. No se guardan imágenes, no se envían capturas y no se accede a la memoria " +
            "del juego.\n\nSi otro aviso se superpone en esas zonas, puede aparecer en el recorte temporal.\n\n" +
            "Es experimental: puede omitir o confundir avisos, y no conoce los cofres de compañeros lejanos. " +
            "Las cifras visuales no se suman al historial. Puedes detenerlo en cualquier momento. " +
            "Al volver a abrir Contador estará desactivado.\n\n" +
            "Si eliges No, el contador seguirá funcionando mediante repeticiones.",
            "Activar conteo en tiempo real", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            // Declining changes only the status text; nothing is started.
            vm.VisualStatus = "Conteo en tiempo real desactivado. Tu historial seguirá actualizándose al terminar cada partida.";
            vm.NotifyAll();
            return;
        }

        try
        {
            var session = new VisualCaptureSession();
            // The handler is marshalled with `BeginInvoke`, so the session may raise `Updated`
            // from any thread while the window fields are only touched on the UI thread.
            session.Updated += snapshot => Dispatcher.BeginInvoke(new Action(() =>
            {
                // Drops snapshots queued before a close or before this session was stopped or
                // replaced, so a stale estimate cannot overwrite the reset values.
                if (closing || !ReferenceEquals(visualSession, session)) return;
                visualEstimate = snapshot.Chests;
                visualMessage = snapshot.Status;
                vm.VisualPhase = snapshot.Phase;
                visualNames = snapshot.Names;
                // The diagnostic is replaced only by non-empty text that differs from the current
                // one. An empty diagnostic keeps the last useful message on screen.
                if (vm.VisualDiagnostic != snapshot.Diagnostic && snapshot.Diagnostic.Length > 0)
                {
                    vm.VisualDiagnostic = snapshot.Diagnostic;
                    vm.Changed(nameof(Dashboard.VisualDiagnostic));
                }
                RefreshLiveMatch();
                // While a scan or other busy work runs, the overlay is left alone. `ScanAsync`
                // calls `UpdateOverlay` itself before it finishes.
                if (!scanning && !vm.IsBusy) UpdateOverlay();
            }));
            // Assigned after subscribing but before `Start`, so the `ReferenceEquals` check
            // already passes for the very first snapshot.
            visualSession = session;
            // The current match and pause state are pushed before `Start`, so the session begins
            // in the right mode.
            session.SetMatch(recording);
            session.SetPaused(vm.Paused);
            session.Start();
            vm.VisualCaptureEnabled = true;
            vm.VisualPhase = recording ? LiveCountPhase.Counting : LiveCountPhase.Waiting;
            vm.VisualDiagnostic = "Esperando el primer aviso de cofre.";
            vm.Changed(nameof(Dashboard.VisualDiagnostic));
            visualMessage = recording ? "Activado. Vuelve a Fortnite para empezar a contar."
                : "Activado. El conteo comenzará cuando entres a una partida.";
            RefreshLiveMatch();
        }
        catch (Exception)
        {
            // Any failure while creating or starting the session goes through the normal stop
            // path, which disposes whatever was assigned and resets the live UI.
            StopVisualCapture();
            vm.VisualStatus = "No se pudo activar el conteo. Comprueba los idiomas de reconocimiento en Ajustes de Windows. Tu historial sigue funcionando.";
            vm.NotifyAll();
        }
    }

    /// <summary>
    /// Shared by the toggle, the failure path and `BeginClose`. Disposing first and then clearing
    /// the field makes snapshot handlers that are still queued fail the `ReferenceEquals` test.
    /// </summary>
    private void StopVisualCapture()
    {
        visualSession?.Dispose();
        visualSession = null;
        visualNames = Array.Empty<string>();
        visualEstimate = 0;
        vm.VisualCaptureEnabled = false;
        vm.VisualStatus = "Actívalo para ver una estimación de tus cofres mientras juegas.";
        vm.VisualDiagnostic = "El conteo está desactivado.";
        vm.Changed(nameof(Dashboard.VisualDiagnostic));
        RefreshLiveMatch();
        vm.Changed(nameof(Dashboard.VisualStatus));
        // The overlay is not touched during shutdown, a scan or busy work.
        if (!closing && !scanning && !vm.IsBusy) UpdateOverlay();
    }

    /// <summary>
    /// Recomputes the live count, live status and squad rows from `recording`, the visual session
    /// and stored history. It takes a snapshot of the old values first and raises `Changed` only
    /// for the properties that actually differ, because it runs on every presence poll and every
    /// snapshot.
    /// </summary>
    private void RefreshLiveMatch()
    {
        var old = (vm.VisualCount, vm.VisualStatus, vm.SquadContext);
        var rows = vm.SquadRows;
        // On any change of `recording`, in either direction, the names and estimate from the
        // previous state are discarded.
        if (visualMatch != recording)
        {
            visualMatch = recording;
            visualNames = Array.Empty<string>();
            visualEstimate = 0;
        }
        visualSession?.SetMatch(recording);
        visualSession?.SetPaused(vm.Paused);
        // For example, a session with an estimate of 12 while recording shows "≈ 12". Without a
        // session, or outside a match, it shows "—".
        vm.VisualCount = visualSession is not null && recording ? "≈ " + visualEstimate : "—";
        if (visualSession is not null) vm.VisualStatus = visualMessage;
        // During a match the rows are only the names read from the screen, with a placeholder
        // count, because chest totals exist only once the replay is analysed.
        if (recording)
        {
            vm.SquadContext = "Tu equipo en esta partida · nombres por confirmar";
            vm.SquadRows = visualSession is null ? Array.Empty<Dashboard.SquadRow>()
                : visualNames.Select(name => new Dashboard.SquadRow(name, "—", "Cofres disponibles al finalizar")).ToArray();
        }
        else if (!scanning && !vm.IsBusy)
        {
            // Latest match in the current profile view, ordered by match start time, or by
            // analysis time when the start is unknown.
            var match = Profiles.View(data, config).Matches.OrderByDescending(m => m.MatchStartUtc ?? m.AnalyzedAtUtc).FirstOrDefault();
            vm.SquadContext = match is null ? "Juega una partida para ver el equipo." : "Equipo de la última partida · cofres registrados por jugador";
            // The first row is always the player's own match. Team members then come from
            // reconciling that match with imported team sources and the player's own matches.
            // Members not counted from their own replay get a "≥ " prefix, because another view is
            // only a lower bound; for example, 7 chests seen from outside shows as "≥ 7".
            vm.SquadRows = match is null ? Array.Empty<Dashboard.SquadRow>() : new[] { new Dashboard.SquadRow(match.PlayerName ?? "Tú", match.ChestsOpened.ToString("N0"), "Repetición propia") }
                .Concat(TeamReplayReconciliation.Resolve(match, data.TeamReplaySources.Concat(data.Matches)).Members
                    .Select(member => new Dashboard.SquadRow(member.Name,
                        (member.OwnPerspective ? "" : "≥ ") + member.Chests.ToString("N0"),
                        member.OwnPerspective ? "Repetición del compañero · vinculada" : member.Supplemented ? "Otra perspectiva · registro parcial" : "Solo tu repetición · registro parcial"))).ToArray();
        }
        if (old.VisualCount != vm.VisualCount) vm.Changed(nameof(Dashboard.VisualCount));
        if (old.VisualStatus != vm.VisualStatus) vm.Changed(nameof(Dashboard.VisualStatus));
        if (old.SquadContext != vm.SquadContext)
        {
            vm.Changed(nameof(Dashboard.SquadContext));
        }
        // The rows are compared element by element with their `Equals`. `HasSquadRows` is raised
        // together with `SquadRows` because it depends on it.
        if (!rows.SequenceEqual(vm.SquadRows))
        {
            vm.Changed(nameof(Dashboard.SquadRows));
            vm.Changed(nameof(Dashboard.HasSquadRows));
        }
    }

    /// <summary>
    /// Persists the archive checkbox through `SaveAsync`, which also refreshes the view and marks
    /// the reports for rewriting.
    /// </summary>
    private async void ArchiveClick(object sender, RoutedEventArgs e)
    {
        await SaveAsync(() => config.ArchiveReplays = ArchiveCheck.IsChecked == true);
    }

    private void OpenArchiveClick(object sender, RoutedEventArgs e)
    {
        // The archive folder is created before opening it, so `OpenPath` does not report it as
        // missing on first use.
        string folder = Path.Combine(store.Folder, "ReplayArchive");
        try
        {
            Directory.CreateDirectory(folder);
            OpenPath(folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowError(ex);
        }
    }

    private async void RetryFailedClick(object sender, RoutedEventArgs e)
    {
        // `WaitAsync(0)` only tries the gate. If another operation holds it, the click is ignored
        // rather than queued.
        if (closing || scanning || vm.IsBusy || !await gate.WaitAsync(0)) return;
        int count = 0;
        try
        {
            // Returns how many failed files were marked for another attempt; the existing history
            // is kept.
            count = tracker.RetryFailedFiles();
            vm.Footer = count == 0 ? "No hay archivos fallidos disponibles para reintentar." : $"{count} archivos preparados para reintento. El historial se conserva.";
            vm.NotifyAll();
        }
        catch (Exception exception)
        {
            ShowError(exception);
        }
        finally
        {
            // The gate must be released before `ScanAsync`, because `ScanAsync` also takes it with
            // `WaitAsync(0)` and would return at once if it were still held.
            gate.Release();
        }
        // Passing true makes the scan show the analysis status right away.
        if (count > 0) await ScanAsync(true);
    }

    private async void ExportDiagnosticsClick(object sender, RoutedEventArgs e)
    {
        // The save dialog opens before the gate is tried, so a long stay in the dialog does not
        // block scans. Once the dialog closes, the gate is tried without waiting.
        if (closing || scanning || vm.IsBusy) return;
        var dialog = new SaveFileDialog
        {
            FileName = "Contador-diagnostico.json",
            Filter = "Diagnóstico JSON|*.json",
            AddExtension = true,
            DefaultExt = ".json"
        };
        if (dialog.ShowDialog(this) != true || !await gate.WaitAsync(0)) return;
        vm.IsBusy = true;
        vm.NotifyAll();
        try
        {
            // The export runs on the thread pool while the gate is held, so no other gated
            // operation changes `data` during the export.
            string json = await Task.Run(() => ReplayDiagnostics.Export(data, config, AppInfo.VersionText));
            await File.WriteAllTextAsync(dialog.FileName, json);
            vm.Footer = "Diagnóstico guardado: tamaños, fechas y categorías. Sin nombres, rutas, claves ni repeticiones.";
        }
        catch (Exception exception)
        {
            ShowError(exception);
        }
        finally
        {
            // Busy is cleared in `finally`, so a failed export still restores the UI.
            vm.IsBusy = false;
            gate.Release();
            vm.NotifyAll();
        }
    }

    /// <summary>
    /// Removes every imported team source. It waits for the gate instead of giving up, because the
    /// user asked for it explicitly.
    /// </summary>
    private async void ClearTeamReplaysClick(object sender, RoutedEventArgs e)
    {
        if (closing || vm.IsBusy) return;
        await gate.WaitAsync();
        try
        {
            // `closing` is checked again after the wait, because a close may have started while
            // this handler was queued.
            if (closing) return;
            // Swap, then save, with rollback: if `SaveData` throws, the old list is restored so
            // memory keeps matching the file, and the rethrow reaches the outer catch.
            var original = data.TeamReplaySources;
            data.TeamReplaySources = new();
            try { store.SaveData(data); }
            catch { data.TeamReplaySources = original; throw; }
            Refresh();
            UpdateOverlay();
            // Clearing `reportWritten` makes the next scan rewrite the reports without the removed
            // sources.
            reportWritten = false;
            vm.Footer = "Fuentes del equipo retiradas. Tus archivos y tu historial personal se conservan.";
        }
        catch (Exception exception) { ShowError(exception); }
        finally { gate.Release(); vm.NotifyAll(); }
    }

    /// <summary>
    /// Imports up to 20 teammate replays. Each file is read on the thread pool. A file that fails
    /// is logged and its name recorded, while the others continue. `OutOfMemoryException` is not
    /// caught there and ends the whole import.
    /// </summary>
    private async void ImportTeamReplaysClick(object sender, RoutedEventArgs e)
    {
        if (closing || vm.IsBusy) return;
        var picker = new OpenFileDialog { Title = "Repeticiones finalizadas de tus compañeros", Filter = "Repeticiones de Fortnite (*.replay)|*.replay", Multiselect = true };
        if (picker.ShowDialog(this) != true) return;
        // More than 20 files are refused before the gate is taken or anything is read.
        if (picker.FileNames.Length > 20) { vm.Footer = "Selecciona como máximo 20 repeticiones por importación."; vm.NotifyAll(); return; }
        await gate.WaitAsync();
        try
        {
            if (closing) return;
            vm.IsBusy = true; vm.Status = "Leyendo repeticiones del equipo";
            vm.StatusDetail = "Se verificarán partida, identidad y pertenencia al equipo. Los archivos permanecen en tu PC.";
            vm.NotifyAll();
            string[] paths = picker.FileNames;
            var import = await Task.Run(() =>
            {
                var imported = new List<MatchRecord>();
                var rejected = new List<string>();
                foreach (string path in paths)
                {
                    try { imported.Add(TeamReplayReconciliation.ReadSource(path)); }
                    catch (Exception ex) when (ex is not OutOfMemoryException) { ErrorLog.Write("Importación de repetición de equipo", ex); rejected.Add(Path.GetFileName(path)); }
                }
                return (imported, rejected);
            });
            var imported = import.imported;
            // A source is kept only if `CanUse` accepts it against at least one of the player's
            // own matches. The rest are counted as unmatched.
            var valid = imported.Where(source => data.Matches.Any(match => TeamReplayReconciliation.CanUse(match, source))).ToList();
            var sources = data.TeamReplaySources.ToList();
            int ignoredOld = 0;
            foreach (MatchRecord source in valid)
            {
                // The key is the same session, Epic ID and file name, compared without case. If a
                // stored copy with the same analyzer version has more chests, it is kept and
                // counted. For example, a stored 9 against a new 7 keeps 9 and counts one. A new
                // 11 replaces 9. A different analyzer version always replaces, even with fewer
                // chests.
                if (sources.Any(existing => TeamReplayReconciliation.SameSession(existing.SessionId, source.SessionId)
                    && string.Equals(existing.EpicId, source.EpicId, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(existing.ReplayFile, source.ReplayFile, StringComparison.OrdinalIgnoreCase)
                    && existing.AnalyzerVersion == source.AnalyzerVersion && existing.ChestsOpened > source.ChestsOpened)) { ignoredOld++; continue; }
                // Every stored entry with the same key is removed before the new one is added, so
                // each key occurs at most once.
                sources.RemoveAll(existing => TeamReplayReconciliation.SameSession(existing.SessionId, source.SessionId)
                    && string.Equals(existing.EpicId, source.EpicId, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(existing.ReplayFile, source.ReplayFile, StringComparison.OrdinalIgnoreCase));
                sources.Add(source);
            }
            // The limit is checked on the working copy before `data` is touched, so a thrown error
            // leaves the registry unchanged and `ShowError` displays the message.
            if (sources.Count > 1000) throw new InvalidOperationException("Se alcanzó el límite de 1.000 fuentes del equipo. No se modificó el registro.");
            // Same swap-save-rollback pattern as clearing, so a failed save restores the previous
            // sources.
            var original = data.TeamReplaySources;
            data.TeamReplaySources = sources;
            try { store.SaveData(data); }
            catch { data.TeamReplaySources = original; throw; }
            Refresh(); UpdateOverlay(); reportWritten = false;
            vm.Status = "Registro del equipo revisado";
            vm.StatusDetail = "Las fuentes de compañeros complementan el mínimo observado; no modifican tus cofres propios.";
            // The first count is all linked sources, including those skipped as older. The second
            // is sources read without a matching game or team. The third is unreadable files,
            // whose names are listed at the end.
            vm.TeamImportSummary = $"{valid.Count} fuentes vinculadas · {imported.Count - valid.Count} sin partida/equipo coincidentes · {import.rejected.Count} archivos no aptos · {ignoredOld} resúmenes anteriores conservados por mayor cobertura." + (import.rejected.Count > 0 ? " Revisa: " + string.Join(", ", import.rejected) : "");
            vm.Footer = vm.TeamImportSummary;
        }
        catch (Exception exception) { ShowError(exception); }
        finally { vm.IsBusy = false; gate.Release(); vm.NotifyAll(); }
    }

    /// <summary>
    /// The row to remove comes from the `Tag` of the clicked element. A click from an element
    /// without such a tag does nothing.
    /// </summary>
    private async void RemoveTeamSourceClick(object sender, RoutedEventArgs e)
    {
        if (closing || vm.IsBusy
            || (sender as FrameworkElement)?.Tag is not Dashboard.TeamSourceRow row) return;
        await gate.WaitAsync();
        try
        {
            if (closing) return;
            var sources = data.TeamReplaySources;
            // A source is kept unless all three parts of the key match the row: session, Epic ID
            // and file name. This uses the same key as the import.
            data.TeamReplaySources = sources.Where(source => !TeamReplayReconciliation.SameSession(source.SessionId, row.SessionId)
                || !string.Equals(source.EpicId, row.EpicId, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(source.ReplayFile, row.File, StringComparison.OrdinalIgnoreCase)).ToList();
            try { store.SaveData(data); }
            catch { data.TeamReplaySources = sources; throw; }
            Refresh(); UpdateOverlay(); reportWritten = false;
            vm.TeamImportSummary = "Fuente retirada del contador. El archivo .replay y tu historial personal se conservan.";
            vm.NotifyAll();
        }
        catch (Exception exception) { ShowError(exception); }
        finally { gate.Release(); }
    }

    /// <summary>
    /// One client is shared by every release check. Redirects are not followed and no cookies or
    /// default credentials are sent.
    /// </summary>
    private static readonly HttpClient ReleaseHttp = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        UseDefaultCredentials = false
    });
    /// <summary>
    /// Cancelled by `BeginClose`, so an update check in flight ends with
    /// `OperationCanceledException`, which `CheckReleaseAsync` swallows.
    /// </summary>
    private readonly CancellationTokenSource releaseCancellation = new();
    /// <summary>
    /// Guards against two release checks at once. Both update buttons are also disabled while a
    /// check runs.
    /// </summary>
    private bool checkingRelease;
    /// <summary>
    /// Remembered across checks and changed only by a definite answer, so an unreachable server
    /// keeps the previous notice and label.
    /// </summary>
    private bool releaseAvailable;
    public bool IsClosing => closing;

    /// <summary>
    /// Set by the host to ask what closing the window should do. When it is null, the close
    /// controller treats a close as Exit.
    /// </summary>
    public Func<WindowCloseChoice>? CloseChoiceRequested { get; set; }

    /// <summary>
    /// Set by the host to send the app to the background. When it is null, the window simply hides
    /// itself.
    /// </summary>
    public Action? BackgroundRequested { get; set; }

    public void RequestExit() => closeController.RequestExit();

    /// <summary>
    /// Runs on Loaded, each time the window becomes visible, and from both update buttons. The
    /// re-entry flag makes overlapping triggers return early.
    /// </summary>
    private async Task CheckReleaseAsync()
    {
        if (checkingRelease || closing) return;
        checkingRelease = true;
        CheckUpdateButton.IsEnabled = SidebarUpdateButton.IsEnabled = false;
        SidebarUpdateLabel.Text = "Buscando…";
        SidebarUpdateStatus.Text = "Comprobando GitHub…";
        UpdateStatus.Text = "Buscando una nueva versión…";
        try
        {
            var result = await new ReleaseChecker(ReleaseHttp).CheckAsync(Version.Parse(AppInfo.VersionText), releaseCancellation.Token);
            // `closing` is checked after the await, because the window may have begun closing
            // while the request was pending.
            if (closing) return;
            UpdateStatus.Text = result.State switch
            {
                ReleaseCheckState.Current => "Ya tienes la última versión. Instalada: " + AppInfo.VersionText + ".",
                ReleaseCheckState.Available => $"Hay una nueva versión: {result.Version}.",
                _ => "No se pudo comprobar. Revisa tu conexión e inténtalo más tarde."
            };
            // An Unavailable result updates only the status texts and leaves the notice and
            // `releaseAvailable` unchanged.
            if (result.State != ReleaseCheckState.Unavailable)
            {
                releaseAvailable = result.State == ReleaseCheckState.Available;
                UpdateNotice.Visibility = releaseAvailable ? Visibility.Visible : Visibility.Collapsed;
                UpdateNoticeText.Text = releaseAvailable ? $"Contador {result.Version} está disponible" : "";
            }
            SidebarUpdateStatus.Text = result.State switch
            {
                ReleaseCheckState.Current => "Ya tienes la última versión.",
                ReleaseCheckState.Available => $"Versión {result.Version} disponible.",
                _ => "No se pudo comprobar. Inténtalo de nuevo."
            };
            SidebarUpdateButton.ToolTip = releaseAvailable ? "Abrir la nueva versión en las descargas oficiales de GitHub" : "Comprobar si hay una versión nueva en GitHub";
        }
        catch (OperationCanceledException) when (releaseCancellation.IsCancellationRequested) { }
        finally
        {
            // The flag is always reset. The buttons are re-enabled only when the window is not
            // closing, and the label reflects the last definite result.
            checkingRelease = false;
            if (!closing)
            {
                CheckUpdateButton.IsEnabled = SidebarUpdateButton.IsEnabled = true;
                SidebarUpdateLabel.Text = releaseAvailable ? "Nueva actualización" : "Buscar actualizaciones";
            }
        }
    }
    /// <summary>
    /// The sidebar button has two roles: it opens the download page once an update is known, and
    /// otherwise runs a new check.
    /// </summary>
    private async void SidebarUpdateClick(object sender, RoutedEventArgs e)
    {
        if (releaseAvailable) OpenUpdateClick(sender, e);
        else await CheckReleaseAsync();
    }
    private async void CheckUpdateClick(object sender, RoutedEventArgs e) => await CheckReleaseAsync();
    /// <summary>
    /// Opens the release page through the shell, which hands it to the default browser.
    /// </summary>
    private void OpenUpdateClick(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo("https://releases.example/latest")
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            UpdateStatus.Text = "No se pudo abrir el navegador. Puedes descargar la versión en GitHub desde tu navegador.";
        }
    }
    /// <summary>
    /// Hiding the notice does not clear `releaseAvailable`, so the sidebar still offers the update.
    /// </summary>
    private void DismissUpdateClick(object sender, RoutedEventArgs e) => UpdateNotice.Visibility = Visibility.Collapsed;
}
public partial class MainWindow : Window
{
    /// <summary>
    /// View model bound as the window's `DataContext`. Most handlers set its properties and then
    /// raise `Changed` or `NotifyAll` themselves.
    /// </summary>
    private readonly Dashboard vm = new();
    private readonly ProfilePickerController profilePicker;
    private readonly Store store;
    private readonly Config config;
    private readonly TrackerData data;
    private readonly Tracker tracker;
    /// <summary>
    /// Single permit that serializes access to `config`, `data` and the store. Timer and retry
    /// paths take it with `WaitAsync(0)` and skip when it is busy. User edits and close wait for
    /// it. `SemaphoreSlim` is not reentrant, so code that holds it must not call `SaveAsync` or
    /// `ScanAsync`.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Scan timer. It is started only after the startup import and first scan finish.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Seeded with the startup time. History loaded at startup, and again after the import, is
    /// passed to `ExcludeHistory`.
    /// </summary>
    private readonly SessionCounter sessionCounter = new(DateTime.UtcNow);
    private readonly DispatcherTimer presenceTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Prevents overlapping presence checks when one folder lookup outlasts the 2-second tick.
    /// </summary>
    private bool checkingPresence;
    /// <summary>
    /// True while the last presence check found an in-progress replay. It drives the live count,
    /// the overlay and the status text.
    /// </summary>
    private bool recording;
    /// <summary>
    /// Set once by `BeginClose`. Most handlers test it on entry and again after each await.
    /// </summary>
    private bool closing;
    private readonly WindowCloseController closeController;
    /// <summary>
    /// True while the native overlay is running. Overlay models are pushed to it only in that
    /// state.
    /// </summary>
    private bool watcherStarted;
    private readonly OverlayPublisher overlayPublisher;
    /// <summary>
    /// Summary from the startup history import. Once set, it overrides the footer on every scan.
    /// </summary>
    private string importNotice = "";
    /// <summary>
    /// False means the reports must be written on the next scan. Every change to data or config
    /// clears it.
    /// </summary>
    private bool reportWritten;
    /// <summary>
    /// True for the whole of `ScanAsync`. It keeps overlay and squad refreshes from racing the
    /// scan.
    /// </summary>
    private bool scanning;

    /// <summary>
    /// The order matters: the store comes before the error-log path, config before the tracker, and
    /// data before `ExcludeHistory` and the overlay publisher. Background work does not start until
    /// Loaded.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        DataContext = vm;
        ReportPanel.OpenHtmlRequested += async (_, _) => await OpenHtmlReportAsync();
        SummaryPanel.HistoryRequested += HistoryClick;
        SummaryPanel.ReportRequested += ReportPageClick;
        SummaryPanel.StatisticsRequested += StatisticsClick;
        SummaryPanel.ToggleLiveRequested += VisualCaptureClick;
        SummaryPanel.LivePanel.ToggleRequested += VisualCaptureClick;

        // Console output is discarded for the whole process.
        Console.SetOut(TextWriter.Null);
        L.Set("es");
        store = new Store(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ContadorModern"));
        ErrorLog.FilePath = store.ErrorLogPath;
        // Defaults are used when no config exists. The next line forces language, update mode and
        // live update to the same values on every start, even when a saved config says otherwise.
        config = store.LoadConfig() ?? new Config { Language = "es", UpdateMode = "off", OpenReportOnStart = false, ShowOverlay = false, OverlayLocked = true, LiveUpdate = false, DemosFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FortniteGame", "Saved", "Demos") };
        config.Language = "es"; config.UpdateMode = "off"; config.LiveUpdate = false;
        data = store.LoadData();
        sessionCounter.ExcludeHistory(data);
        ReportWriter.SessionFilter = sessionCounter.Includes;
        ReportWriter.ReportBrandImage = () => "data:image/png;base64," + Convert.ToBase64String(TokenIcon.Frame(128));
        // The publisher starts from a model that is not recording. Its callback updates the native
        // overlay only once it is started, but writes the overlay file on every publish.
        overlayPublisher = new OverlayPublisher(sessionCounter.Overlay(Profiles.View(data, config), false), model =>
        {
            if (watcherStarted) NativeOverlay.Update(model);
            ReportWriter.WriteOverlay(store, model);
        });
        // The overlay writer ignores the second argument and always writes the publisher's current
        // model.
        ReportWriter.OverlayWriter = (target, _) => ObsHud.Write(target, overlayPublisher.Current);
        // The tracker neither writes reports nor compacts. `ScanAsync` writes the reports itself
        // after the scan.
        tracker = new Tracker(store, config, data) { WriteReports = false, CompactAfterAnalysis = false };
        // `Scan` runs inside `Task.Run` in `ScanAsync`, so this callback uses `Dispatcher.Invoke`
        // to show the busy status on the UI thread before the analysis continues.
        tracker.AnalysisStarting = () => Dispatcher.Invoke(ShowAnalysisStatus);
        DemosPath.Text = config.DemosFolder;
        OverlayCheck.IsChecked = config.ShowOverlay;
        ArchiveCheck.IsChecked = config.ArchiveReplays;
        OverlayScale.Value = config.OverlaySize;
        // The pickers display in the current culture, which is also the culture `TryDate` parses
        // with.
        PeriodFrom.Language = PeriodThrough.Language = XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag);
        PeriodFrom.SelectedDate = config.MatchDateFrom;
        PeriodThrough.SelectedDate = config.MatchDateThrough;
        // The statistics model is disposed on `Closed`; `BeginClose` also disposes it earlier.
        Closed += (_, _) => StatisticsPanel.Model.Dispose();
        // A profile choice is saved through `SaveAsync`, so it refreshes the views and marks the
        // reports for rewriting.
        profilePicker = new ProfilePickerController(ProfilePicker, key => SaveAsync(() => config.Profile = key));
        Refresh();
        Navigate("summary");
        // On load, the release check is started without awaiting it. One presence check is awaited
        // so `recording` is known first. The history import then runs under a waiting gate.
        Loaded += async (_, _) =>
        {
            _ = CheckReleaseAsync(); presenceTimer.Start();
            await CheckPresenceAsync();
            await gate.WaitAsync();
            vm.IsBusy = true; vm.NotifyAll();
            try
            {
                vm.Status = "Recuperando tu historial";
                vm.StatusDetail = "Buscando partidas de ChestCounter y ChestTracker en este equipo…";
                vm.NotifyAll();
                var result = await Task.Run(() => HistoryImporter.Import(store, data, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)));
                // Joins the import summary and its warnings with spaces, skipping empty strings.
                importNotice = string.Join(" ", new[] { result.Summary }.Concat(result.Warnings).Where(s => s.Length > 0));
                // Run again because the import may have added matches that also belong to the
                // earlier history.
                sessionCounter.ExcludeHistory(data);
                Refresh();
                await Task.Run(() => tracker.UpgradeIfNeeded());
                store.SaveConfig(config);
            }
            catch (Exception exception) { importNotice = "No se pudo recuperar el historial anterior. Consulta el registro en Ajustes."; ShowError(exception); }
            finally { vm.IsBusy = false; gate.Release(); vm.NotifyAll(); }
            // Overlay, first scan, then the scan timer; each step is skipped once closing has
            // begun.
            if (!closing) { ApplyOverlay(); await ScanAsync(); if (!closing) timer.Start(); }
        };
        IsVisibleChanged += async (_, _) => { if (IsVisible && IsLoaded && !closing) await CheckReleaseAsync(); };
        // A tick while the previous scan still runs returns at once through the `scanning` flag
        // and the gate.
        timer.Tick += async (_, _) => await ScanAsync();
        presenceTimer.Tick += async (_, _) => await CheckPresenceAsync();
        // The close controller receives the save step, the start-of-close step, an error dialog,
        // the close choice (Exit when no host answers) and the background action (Hide when no
        // host is set).
        closeController = new WindowCloseController(this, SaveBeforeCloseAsync, BeginClose,
            ex => MessageBox.Show(this, ex.Message, "No se pudieron guardar los datos"),
            () => CloseChoiceRequested?.Invoke() ?? WindowCloseChoice.Exit,
            () => { if (BackgroundRequested is not null) BackgroundRequested(); else Hide(); });
    }

    /// <summary>
    /// Marks the window busy. `ScanAsync` clears it in `finally`, and because `ui` is then true it
    /// always notifies.
    /// </summary>
    private void ShowAnalysisStatus()
    {
        if (closing) return;
        vm.IsBusy = true;
        vm.Status = "Analizando repeticiones";
        vm.StatusDetail = "Puedes consultar el historial mientras termina el análisis.";
        vm.NotifyAll();
    }

    /// <summary>
    /// Skips when closing, already scanning, busy, paused, or when the gate is held. Callers
    /// therefore cannot tell whether a scan ran.
    /// </summary>
    private async Task ScanAsync(bool userRequested = false)
    {
        if (closing || scanning || vm.IsBusy || vm.Paused || !await gate.WaitAsync(0)) return;
        scanning = true;
        // The old status values are kept so the `finally` block can skip `NotifyAll` on ticks
        // where nothing changed.
        var oldStatus = (vm.Status, vm.StatusDetail, vm.StatusColor, vm.Footer);
        try
        {
            if (userRequested) ShowAnalysisStatus();
            var scan = await Task.Run(() =>
            {
                // Comparing the revision catches changes even when no match was added, for example
                // an updated record.
                long before = tracker.Revision;
                int count = tracker.Scan();
                return (count, changed: tracker.Revision != before);
            });
            int added = scan.count;
            if (scan.changed) Refresh();
            bool replays = Directory.Exists(config.DemosFolder);
            // Counts stored results that start with "error:". These are failures kept from earlier
            // analyses.
            int errors = data.ProcessedFiles.Values.Count(v => v.StartsWith("error:", StringComparison.Ordinal));
            // The first condition that holds wins. For example, a folder that exists with nothing
            // added, not blocked, not finishing and recording gives "Partida en curso".
            vm.Status = !replays ? "No se encontró la carpeta de repeticiones"
                : added > 0 ? "Partida actualizada"
                : tracker.ParserBlocked ? "El lector anterior sigue activo"
                : tracker.IsFinishing ? "La partida terminó. Preparando el recuento"
                : recording ? "Partida en curso"
                : tracker.HasRetries ? "Lectura pendiente de reintento"
                : "Listo para tu próxima partida";
            // A new brush is created only when the color must change. Otherwise the reference
            // check in `finally` would see a new object and notify on every tick.
            if (vm.StatusColor is not SolidColorBrush { Color: var color } || color != (Color)ColorConverter.ConvertFromString(replays ? "#A9D5A5" : "#F1CA76"))
                vm.StatusColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString(replays ? "#A9D5A5" : "#F1CA76"));
            vm.StatusDetail = !replays ? "Activa Grabar repeticiones en Fortnite o elige la carpeta correcta en Ajustes."
                : tracker.ParserBlocked ? "No se iniciarán lecturas simultáneas. Si no termina, sal desde la bandeja y vuelve a abrir Contador."
                : recording ? "Los cofres se sumarán cuando Fortnite finalice la repetición."
                : tracker.HasRetries ? "Un archivo tuvo un fallo temporal. Se reintentará automáticamente sin borrar el historial."
                : errors > 0 ? $"Detección activa · {errors} errores guardados de análisis anteriores. Revisa o reintenta en Ajustes."
                : "Detección cada segundo. Los cofres se actualizan al finalizar la repetición.";
            // The footer is rewritten only after a change, a user request or a pending report.
            // Then `importNotice` and, last, the archive warning override it.
            if (scan.changed || userRequested || !reportWritten) vm.Footer = added > 0 ? $"{added} partida(s) añadida(s) · Última revisión {DateTime.Now:HH:mm:ss}" : $"Última revisión {DateTime.Now:HH:mm:ss} · Historial guardado localmente";
            if (importNotice.Length > 0) vm.Footer = importNotice;
            if (tracker.ArchiveWarning is not null) vm.Footer = tracker.ArchiveWarning;
            UpdateOverlay();
            // Reports are written on the thread pool after a data change or whenever
            // `reportWritten` was cleared.
            if (scan.changed || !reportWritten)
            {
                await Task.Run(() => ReportWriter.WriteAll(store, config, data));
                reportWritten = true;
            }
            // Pause may be turned on during the await. This text replaces whatever the status
            // chain chose.
            if (vm.Paused)
            {
                vm.Status = "Detección en pausa";
                vm.StatusDetail = "El análisis anterior terminó. Reanuda la detección para revisar las siguientes repeticiones.";
            }
        }
        catch (Exception exception) { ShowError(exception); }
        finally
        {
            // `ui` records whether busy was set by `ShowAnalysisStatus` or `AnalysisStarting`, so
            // the notify that clears the indicator always happens.
            bool ui = vm.IsBusy;
            vm.IsBusy = false; scanning = false; gate.Release();
            if (ui || oldStatus.Status != vm.Status || oldStatus.StatusDetail != vm.StatusDetail || !ReferenceEquals(oldStatus.StatusColor, vm.StatusColor) || oldStatus.Footer != vm.Footer) vm.NotifyAll();
        }
    }

    /// <summary>
    /// Rebuilds everything shown from `data` and `config`. The statistics ID is the Epic ID of the
    /// first match for the current profile that has a non-blank ID, or null when there is none or
    /// no profile is selected.
    /// </summary>
    private void Refresh()
    {
        vm.Refresh(data, config, sessionCounter);
        profilePicker.Refresh(data, config);
        var profileMatches = Profiles.View(data, config);
        TreasuresPanel.SetHistory(profileMatches.Matches.Sum(match => match.ChestsOpened), vm.ProfileLabel, vm.PeriodLabel, profileMatches.Matches.Count);
        var statisticsProfile = Profiles.Current(data, config);
        string? statisticsId = data.Matches.FirstOrDefault(match => statisticsProfile is not null && Profiles.Key(match) == statisticsProfile.Key
            && !string.IsNullOrWhiteSpace(match.EpicId))?.EpicId;
        StatisticsPanel.Model.SetProfile(statisticsId, statisticsProfile?.Name);
        RefreshLiveMatch();
    }

    /// <summary>
    /// Logs the exception and shows its message in the status area. It does not rethrow.
    /// </summary>
    private void ShowError(Exception ex)
    {
        ErrorLog.Write("Contador desktop", ex);
        vm.Status = "No se pudo completar la operación";
        vm.StatusDetail = ex.Message + " · Consulta el registro de errores en Ajustes.";
        vm.NotifyAll();
    }

    /// <summary>
    /// Waits for the gate, applies the change, saves config, refreshes the views and overlay, and
    /// marks the reports for rewriting. The change runs inside `try`, so errors it throws are shown
    /// like save errors.
    /// </summary>
    private async Task SaveAsync(Action change)
    {
        if (closing) return;
        await gate.WaitAsync();
        try
        {
            change();
            store.SaveConfig(config);
            Refresh();
            UpdateOverlay();
            reportWritten = false;
        }
        catch (Exception exception) { ShowError(exception); }
        finally { gate.Release(); }
    }

    /// <summary>
    /// With the overlay off, the native overlay is stopped and marked not started. With it on,
    /// style and size are applied every call, but the overlay itself starts only once.
    /// </summary>
    private void ApplyOverlay()
    {
        if (!config.ShowOverlay)
        {
            NativeOverlay.Stop();
            watcherStarted = false;
            return;
        }
        NativeOverlay.SetStyle("hud");
        NativeOverlay.SetAppearance(config.OverlaySize, config.OverlayOpacity);
        if (!watcherStarted)
        {
            // Moving or locking the overlay calls back into the window. The callbacks go through
            // the dispatcher and `SaveAsync`, so the position and lock state are saved under the
            // gate.
            NativeOverlay.Start(config.OverlayX, config.OverlayY, config.OverlayLocked,
            (x, y) => Dispatcher.BeginInvoke(new Action(async () =>
            {
                await SaveAsync(() => { config.OverlayX = x; config.OverlayY = y; });
            })), locked => Dispatcher.BeginInvoke(new Action(async () =>
            {
                await SaveAsync(() => config.OverlayLocked = locked);
            })));
            watcherStarted = true;
        }
        // Forcing makes the current model reach the overlay right after it starts.
        UpdateOverlay(true);
    }

    private void UpdateOverlay(bool force = false)
    {
        // Builds the overlay from the profile view and the session counter. It adds "≈ N" only
        // while recording with a live session.
        var model = sessionCounter.Overlay(Profiles.View(data, config), recording);
        if (recording && visualSession is not null) model = model with { VisualEstimate = "≈ " + visualEstimate };
        overlayPublisher.Publish(model, force);
    }

    /// <summary>
    /// The replay folder is searched on the thread pool. `recording` is set before the closing
    /// check, and the finally block always clears the re-entry flag.
    /// </summary>
    private async Task CheckPresenceAsync()
    {
        if (closing || checkingPresence) return;
        checkingPresence = true;
        try
        {
            string folder = config.DemosFolder;
            string? path = await Task.Run(() => MatchPresence.FindRecording(folder, DateTime.UtcNow));
            recording = path is not null;
            if (closing) return;
            SetVisualRecording(path);
            RefreshLiveMatch();
            string state = recording ? "EN PARTIDA · Cofres al finalizar" : "Esperando partida";
            if (vm.MatchState != state) { vm.MatchState = state; vm.Changed(nameof(vm.MatchState)); }
            // During a scan or busy work, only the presence flag is passed to the publisher,
            // without rebuilding the model from `data`.
            if (!scanning && !vm.IsBusy) UpdateOverlay(); else overlayPublisher.UpdatePresence(recording);
        }
        finally { checkingPresence = false; }
    }

    /// <summary>
    /// Highlights the matching navigation button and shows its panel. The status panel stays hidden
    /// on the routes, report, statistics and treasures pages. Any page name not listed gets the
    /// summary titles.
    /// </summary>
    private void Navigate(string page)
    {
        foreach ((Button button, string target) in new[]{(NavSummary,"summary"),(NavStatistics,"statistics"),(NavHistory,"history"),(NavTeam,"team"),(NavRoutes,"routes"),(NavTreasures,"treasures"),(NavReport,"report"),(NavSettings,"settings")})
        { button.Background = page == target ? (Brush)FindResource("Gold") : Brushes.Transparent; button.Foreground = (Brush)FindResource(page == target ? "Ground" : "Ink"); }
        SummaryPanel.Visibility = page == "summary" ? Visibility.Visible : Visibility.Collapsed;
        StatisticsPanel.Visibility = page == "statistics" ? Visibility.Visible : Visibility.Collapsed;
        HistoryPanel.Visibility = page == "history" ? Visibility.Visible : Visibility.Collapsed;
        TeamPanel.Visibility = page == "team" ? Visibility.Visible : Visibility.Collapsed;
        RoutesPanel.Visibility = page == "routes" ? Visibility.Visible : Visibility.Collapsed;
        ReportPanel.Visibility = page == "report" ? Visibility.Visible : Visibility.Collapsed;
        TreasuresPanel.Visibility = page == "treasures" ? Visibility.Visible : Visibility.Collapsed;
        StatusPanel.Visibility = page is "routes" or "report" or "statistics" or "treasures" ? Visibility.Collapsed : Visibility.Visible;
        SettingsPanel.Visibility = page == "settings" ? Visibility.Visible : Visibility.Collapsed;
        PageTitle.Text = page switch { "statistics" => "Perfil público", "history" => "Partidas", "team" => "Equipo", "routes" => "Mapa y rutas", "report" => "Mi progreso", "treasures" => "Tesoros y probabilidades", "settings" => "Ajustes", _ => "Resumen" };
        PageSubtitle.Text = page switch { "statistics" => "Conecta el perfil y consulta sus estadísticas públicas.", "history" => "Consulta tus partidas y exporta el registro.", "team" => "Reúne las perspectivas de una misma partida.", "routes" => "Explora el mapa y prepara tu próximo recorrido.", "report" => "Tu progreso, tendencias y hallazgos.", "treasures" => "Explora las probabilidades sin cambiar tu historial.", "settings" => "Personaliza fechas, repeticiones y overlay.", _ => "Tu actividad, en un vistazo." };
    }
}
public partial class MainWindow : Window
{
    private void StatisticsClick(object sender, RoutedEventArgs e) => Navigate("statistics");
    private void TeamPageClick(object sender, RoutedEventArgs e) => Navigate("team");
    private void SummaryClick(object sender, RoutedEventArgs e) => Navigate("summary");
    private void HistoryClick(object sender, RoutedEventArgs e) => Navigate("history");
    private void RoutesClick(object sender, RoutedEventArgs e) => Navigate("routes");
    private void ReportPageClick(object sender, RoutedEventArgs e) => Navigate("report");
    private void TreasuresClick(object sender, RoutedEventArgs e) => Navigate("treasures");
    private void SettingsClick(object sender, RoutedEventArgs e) => Navigate("settings");
    /// <summary>
    /// Passing true shows the analysis status at once. The usual skip conditions still apply.
    /// </summary>
    private async void ScanClick(object sender, RoutedEventArgs e) => await ScanAsync(true);

    private async void TeamStatsClick(object sender, RoutedEventArgs e)
    {
        // The checkbox state is read at click time, before `SaveAsync` may wait for the gate.
        bool enabled = sender is CheckBox { IsChecked: true };
        await SaveAsync(() => config.ShowTeamStats = enabled);
    }

    /// <summary>
    /// `RefreshLiveMatch` forwards the new pause state to the live session. The status text is not
    /// changed while busy, because `ScanAsync` sets its own paused text when it ends.
    /// </summary>
    private void PauseClick(object sender, RoutedEventArgs e)
    {
        vm.Paused = !vm.Paused;
        RefreshLiveMatch();
        if (!vm.IsBusy)
        {
            vm.Status = vm.Paused ? "Detección en pausa" : "Detección reanudada";
            vm.StatusDetail = vm.Paused ? "Reanuda la detección para analizar las siguientes repeticiones." : "La próxima revisión comenzará en unos segundos.";
        }
        vm.NotifyAll();
    }
    private void PeriodDateError(object sender, System.Windows.Controls.DatePickerDateValidationErrorEventArgs e)
    { e.ThrowException = false; PeriodError.Text = "Fecha no válida. Elige el día en el calendario o corrige el texto."; }
    private async void ApplyPeriodClick(object sender, RoutedEventArgs e)
    {
        // Both dates must parse; an empty field counts as an open bound.
        if (!TryDate(PeriodFrom, out var from) || !TryDate(PeriodThrough, out var through))
        {
            PeriodError.Text = "Fecha no válida. Elige el día en el calendario o corrige el texto.";
            return;
        }
        await SetPeriodAsync(from, through);
    }
    /// <summary>
    /// Returns true with null for blank text. Otherwise it parses in the current culture and keeps
    /// only the date, so "3 pm" times are dropped. It returns false only for text that cannot be
    /// parsed.
    /// </summary>
    internal static bool TryDate(DatePicker picker, out DateTime? date)
    {
        date = null;
        if (string.IsNullOrWhiteSpace(picker.Text)) return true;
        if (!DateTime.TryParse(picker.Text, CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime parsed)) return false;
        date = parsed.Date;
        return true;
    }
    private async Task SetPeriodAsync(DateTime? from, DateTime? through)
    {
        // `MatchPeriod.IsValid` decides ordering. An invalid range saves nothing.
        if (!MatchPeriod.IsValid(from, through)) { PeriodError.Text = "La fecha inicial debe ser anterior o igual a la fecha final."; return; }
        PeriodError.Text = "Aplicando fechas…";
        // Config and the pickers are set together inside the gated save, so what the pickers show
        // matches what is stored.
        await SaveAsync(() => { config.MatchDateFrom = from?.Date; config.MatchDateThrough = through?.Date; PeriodFrom.SelectedDate = from?.Date; PeriodThrough.SelectedDate = through?.Date; });
        PeriodError.Text = "";
    }
    /// <summary>
    /// Preset with a fixed start date and no end date.
    /// </summary>
    private async void EventPeriodClick(object sender, RoutedEventArgs e) => await SetPeriodAsync(new DateTime(2026, 11, 1), null);
    /// <summary>
    /// Clears both bounds, so all matches are counted.
    /// </summary>
    private async void ClearPeriodClick(object sender, RoutedEventArgs e) => await SetPeriodAsync(null, null);
    private async void FolderClick(object sender, RoutedEventArgs e)
    {
        var picker = new OpenFolderDialog { Title = "Carpeta de repeticiones de Fortnite", Multiselect = false };
        if (picker.ShowDialog(this) == true)
        {
            // The new folder is saved first, then scanned. The scan is not user-requested, so the
            // usual skip conditions apply.
            await SaveAsync(() => { config.DemosFolder = picker.FolderName; DemosPath.Text = config.DemosFolder; });
            await ScanAsync();
        }
    }
    private async void OverlayClick(object sender, RoutedEventArgs e)
    { await SaveAsync(() => config.ShowOverlay = OverlayCheck.IsChecked == true); ApplyOverlay(); }
    private void ToggleOverlayClick(object sender, RoutedEventArgs e)
    {
        // Showing or hiding works only once the overlay is running; otherwise the user is told to
        // enable it.
        if (watcherStarted) NativeOverlay.Toggle();
        else MessageBox.Show(this, "Activa primero el overlay.", "Overlay");
    }
    private void LockOverlayClick(object sender, RoutedEventArgs e)
    {
        if (!watcherStarted) return;
        NativeOverlay.ToggleLock();
    }
    private async void ScaleClick(object sender, RoutedEventArgs e)
    { await SaveAsync(() => config.OverlaySize = (int)OverlayScale.Value); NativeOverlay.SetAppearance(config.OverlaySize, config.OverlayOpacity); }
    /// <summary>
    /// Tells the user when the path is missing. Otherwise it opens the path through the shell, and
    /// any launch error goes to `ShowError`.
    /// </summary>
    private void OpenPath(string path)
    {
        try
        {
            if (!File.Exists(path) && !Directory.Exists(path))
            { MessageBox.Show(this, "Todavía no existe este archivo o carpeta.", "Contador"); return; }
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex) { ShowError(ex); }
    }
    private void OpenDemosClick(object sender, RoutedEventArgs e) => OpenPath(config.DemosFolder);
    private void OpenDataClick(object sender, RoutedEventArgs e) => OpenPath(store.Folder);
    /// <summary>
    /// Writes all reports again under the gate before opening, so the HTML reflects the current
    /// data even if a scan has not run yet.
    /// </summary>
    private async Task OpenHtmlReportAsync()
    {
        if (closing) return;
        await gate.WaitAsync();
        try
        {
            if (closing) return;
            await Task.Run(() => ReportWriter.WriteAll(store, config, data));
            reportWritten = true;
            OpenPath(store.ReportPath);
        }
        catch (Exception ex) { ShowError(ex); }
        finally { gate.Release(); }
    }
    private void ErrorsClick(object sender, RoutedEventArgs e) => OpenPath(store.ErrorLogPath);
    /// <summary>
    /// Exports the history rows shown in the view model, not the raw data. Each value goes through
    /// `CsvText.Cell`, and the file is written as UTF-8 with a byte-order mark.
    /// </summary>
    private void ExportClick(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "partidas.csv" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            var lines = new List<string> { "Fecha,Modo,Cofres,Tesoros,Posicion" };
            lines.AddRange(vm.History.Select(r => string.Join(",", new object?[] { r.Date, r.Mode, r.Chests, r.Treasures, r.Placement }.Select(CsvText.Cell))));
            File.WriteAllLines(dialog.FileName, lines, new UTF8Encoding(true));
            vm.Footer = "Exportación guardada: " + dialog.FileName;
            vm.NotifyAll();
        }
        catch (Exception ex) { ShowError(ex); }
    }

    /// <summary>
    /// `closing` is set first so timers, handlers and queued snapshots return early. Timers are
    /// then stopped, the release check is cancelled, the statistics model is disposed and live
    /// capture is stopped.
    /// </summary>
    private void BeginClose()
    {
        closing = true;
        timer.Stop();
        presenceTimer.Stop();
        releaseCancellation.Cancel();
        StatisticsPanel.Model.Dispose();
        StopVisualCapture();
        vm.Status = "Guardando antes de salir";
        // A scan that is still running keeps the gate, so the message says the close waits for it.
        vm.StatusDetail = vm.IsBusy ? "Esperando a que termine el análisis actual…" : "Cerrando el contador…";
        vm.NotifyAll();
    }

    /// <summary>
    /// Waiting for the gate lets any scan or import in progress finish first. Config is saved
    /// before data, and the gate is released even if a save throws.
    /// </summary>
    private async Task SaveBeforeCloseAsync()
    {
        await gate.WaitAsync();
        try
        {
            NativeOverlay.Stop();
            store.SaveConfig(config);
            store.SaveData(data);
        }
        finally { gate.Release(); }
    }
}
