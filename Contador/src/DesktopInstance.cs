using System;
using System.Threading;

namespace Contador;

// El contador es local. Dos modos de ejecutarse resultaban en datos y ciclos divididos sin aviso,
// por eso el mutex evita duplicarlo y el envío permite devolver el proceso existente a la pantalla.
public sealed class DesktopInstance : IDisposable
{
    private readonly Mutex mutex;
    private readonly string activationName;
    private EventWaitHandle? activation;
    private RegisteredWaitHandle? listener;
    private bool ownsMutex;
    private bool disposed;

    public DesktopInstance(string name = @"Local\Contador.Modern.Desktop")
    {
        mutex = new(false, name);
        activationName = name + ".Activate";
    }

    public bool TryAcquire(int milliseconds = 0)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (ownsMutex) return true;

        try { ownsMutex = mutex.WaitOne(milliseconds); }
        catch (AbandonedMutexException) { ownsMutex = true; }
        return ownsMutex;
    }

    public void Listen(Action showWindow)
    {
        if (!ownsMutex) throw new InvalidOperationException("Solo la instancia principal puede escuchar.");
        if (listener is not null) return;

        activation = new EventWaitHandle(false, EventResetMode.AutoReset, activationName);
        // The callback runs on a thread-pool thread, so showWindow has to marshal to the UI thread
        // itself. The wait repeats, and the auto-reset event fires it once per Set.
        listener = ThreadPool.RegisterWaitForSingleObject(activation, (_, _) => showWindow(), null, Timeout.Infinite, false);
    }

    public bool RequestActivation()
    {
        // El nombre incluye la sesión. Las copias en otra sesión no pueden activar de forma accidental.
        try
        {
            using var existing = EventWaitHandle.OpenExisting(activationName);
            return existing.Set();
        }
        catch (WaitHandleCannotBeOpenedException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;

        listener?.Unregister(null);
        activation?.Dispose();
        if (ownsMutex)
        {
            // Mutex ownership belongs to a thread, so Dispose must run on the thread that called
            // TryAcquire.
            mutex.ReleaseMutex();
            ownsMutex = false;
        }
        mutex.Dispose();
    }
}
