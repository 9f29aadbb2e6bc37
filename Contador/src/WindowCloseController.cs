/*
 * Cancels every close of the window and, on a later background dispatcher pass, asks the optional
 * choose callback whether to exit, stay open or hide. Exit runs begin and the save task, then
 * closes for real with allowClose set, even if the save threw. Errors from any callback go to
 * failed.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;

namespace Contador;

/// <summary>
/// Keeps the main window open until exit-dependent persistence has completed.
/// </summary>
public sealed class WindowCloseController
{
    private readonly Window window;
    private readonly Func<Task> save;
    private readonly Action begin;
    private readonly Action<Exception> failed;
    private readonly Func<WindowCloseChoice>? choose;
    private readonly Action? background;
    /// <summary>
    /// Blocks further close attempts from starting another pass while one is pending, and is reset
    /// whenever the window stays open.
    /// </summary>
    private bool requested;
    private bool allowClose;
    private bool forceExit;

    public WindowCloseController(Window window, Func<Task> save, Action begin, Action<Exception> failed,
        Func<WindowCloseChoice>? choose = null, Action? background = null)
    {
        this.window = window;
        this.save = save;
        this.begin = begin;
        this.failed = failed;
        this.choose = choose;
        this.background = background;
        window.Closing += OnClosing;
    }

    public void RequestExit()
    {
        // Skips the choice and goes straight to saving.
        forceExit = true;
        window.Close();
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (allowClose) return;
        e.Cancel = true;
        if (requested) return;
        requested = true;

        // Posted rather than run inside Closing, because the save is awaited and Closing must be
        // cancelled synchronously.
        window.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(async () =>
        {
            WindowCloseChoice decision;
            try { decision = forceExit ? WindowCloseChoice.Exit : choose?.Invoke() ?? WindowCloseChoice.Exit; }
            catch (Exception error)
            {
                requested = false;
                failed(error);
                return;
            }
            if (forceExit) decision = WindowCloseChoice.Exit;
            if (decision == WindowCloseChoice.Cancel) { requested = false; return; }
            if (decision == WindowCloseChoice.Background)
            {
                try { if (background is not null) background(); else window.Hide(); }
                catch (Exception error) { failed(error); }
                finally { requested = false; }
                return;
            }

            try { begin(); await save(); }
            catch (Exception error) { failed(error); }
            finally { allowClose = true; window.Close(); }
        }));
    }
}
