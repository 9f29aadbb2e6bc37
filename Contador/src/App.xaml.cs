using System.Windows;

namespace Contador;

/// <summary>
/// One instance per session: a second start asks the first to show its window, then ends. The
/// tray icon opens the window and exits; closing the window asks whether to exit or keep counting
/// in the background while the tray icon is there.
/// </summary>
public partial class App : Application
{
    private DesktopInstance? instance;
    private TrayIcon? tray;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        instance = new DesktopInstance();
        if (!instance.TryAcquire())
        {
            instance.RequestActivation();
            Shutdown();
            return;
        }
        var window = new MainWindow();
        MainWindow = window;
        void Open()
        {
            window.Show();
            if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
            window.Activate();
            tray?.SetBackground(false);
        }
        instance.Listen(() => Dispatcher.BeginInvoke(Open));
        tray = new TrayIcon(Open, window.RequestExit);
        window.CloseChoiceRequested = () => tray.IsAvailable ? AskClose(window) : WindowCloseChoice.Exit;
        window.BackgroundRequested = () => { window.Hide(); tray.SetBackground(true); };
        window.Show();
    }

    private static WindowCloseChoice AskClose(Window owner) =>
        MessageBox.Show(owner,
            "¿Quieres salir de Contador?\n\nSí: salir.\nNo: seguir contando en segundo plano; ábrelo desde el icono de la bandeja.\nCancelar: volver a la ventana.",
            "Cerrar Contador", MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Cancel) switch
        {
            MessageBoxResult.Yes => WindowCloseChoice.Exit,
            MessageBoxResult.No => WindowCloseChoice.Background,
            _ => WindowCloseChoice.Cancel
        };

    protected override void OnExit(ExitEventArgs e)
    {
        tray?.Dispose();
        instance?.Dispose();
        base.OnExit(e);
    }
}
