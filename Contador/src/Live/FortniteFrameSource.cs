/*
 * Captures a cropped region of the foreground game window's client area through GDI and feeds it
 * to the Windows OCR engine in a polling loop that counts chest popups and periodically reads a
 * roster. VisualCaptureSession.Start creates the OCR engine and launches RunAsync on the thread
 * pool. Each iteration reads match and pause state under one lock, grabs a frame through
 * CaptureActive and FortniteFrameSource.Capture, recognizes text with RecognizeAsync and raises
 * Updated. SetMatch, SetPaused and Dispose bump a shared generation counter, so any capture or OCR
 * result started under an older state is discarded rather than counted.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace Contador.Live;

internal static class FortniteFrameSource
{
    /// <summary>
    /// Pixels holds Width × Height pixels at 4 bytes each in blue, green, red, alpha order, with
    /// rows running top to bottom.
    /// </summary>
    internal sealed record Frame(byte[] Pixels, int Width, int Height);
    [DllImport("user32.dll")] private static extern nint SetThreadDpiAwarenessContext(nint context);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool IsIconic(nint window);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint pid);
    [DllImport("user32.dll")] private static extern bool GetClientRect(nint window, out Rect rect);
    [DllImport("user32.dll")] private static extern bool ClientToScreen(nint window, ref Point point);
    [DllImport("user32.dll")] private static extern nint GetDC(nint window);
    [DllImport("user32.dll")] private static extern int ReleaseDC(nint window, nint dc);
    [DllImport("gdi32.dll")] private static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll")] private static extern nint CreateCompatibleBitmap(nint dc, int width, int height);
    [DllImport("gdi32.dll")] private static extern nint SelectObject(nint dc, nint value);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint value);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(nint dc);
    [DllImport("gdi32.dll")] private static extern bool BitBlt(nint target, int x, int y, int width, int height, nint source, int sx, int sy, uint operation);
    [DllImport("gdi32.dll")] private static extern int GetDIBits(nint dc, nint bitmap, uint first, uint count, [Out] byte[] data, ref BitmapInfo info, uint usage);

    /// <summary>
    /// Returns null instead of throwing for every rejected case: no foreground window or a
    /// minimized one, a process name other than the game client, a client area outside 640×480 to
    /// 7680×4320, a failed GDI call, or a focus change during capture. The roster flag picks a
    /// small top-left crop instead of the popup crop right of centre.
    /// </summary>
    public static Frame? Capture(bool roster)
    {
        // Disposed when the method exits, so the thread's previous DPI context comes back only
        // after all coordinate and pixel work is done.
        using var dpi = new PhysicalPixelScope();
        var window = GetForegroundWindow();
        if (window == nint.Zero || IsIconic(window)) return null;
        GetWindowThreadProcessId(window, out var pid);
        using var process = Process.GetProcessById((int)pid);
        if (!process.ProcessName.Equals("FortniteClient-Win64-Shipping", StringComparison.OrdinalIgnoreCase)) return null;
        if (!GetClientRect(window, out var rect)) return null;
        var width = rect.Right - rect.Left;
        var height = rect.Bottom - rect.Top;
        if (width < 640 || height < 480 || width > 7680 || height > 4320) return null;
        var point = new Point(); if (!ClientToScreen(window, ref point)) return null;
        // Offsets and sizes are fractions of the client area, and the casts truncate. On 1920×1080
        // the popup crop starts at 1056, 237 inside the client area and is 633×324. The roster
        // crop starts at 19, 21 and is 422×302.
        var x = roster ? .01 : .55;
        var y = roster ? .02 : .22;
        var captureWidth = (int)(width * (roster ? .22 : .33));
        var captureHeight = (int)(height * (roster ? .28 : .30));
        // Copies from the whole-screen DC rather than the window's DC, so whatever is drawn at
        // that screen position is what gets captured.
        var screen = GetDC(nint.Zero);
        if (screen == nint.Zero) return null;
        nint memory = 0, bitmap = 0, old = 0;
        try
        {
            memory = CreateCompatibleDC(screen); bitmap = CreateCompatibleBitmap(screen, captureWidth, captureHeight);
            if (memory == 0 || bitmap == 0) return null;
            old = SelectObject(memory, bitmap);
            // Source coordinates are the client origin in screen space plus the crop offset;
            // 0x00CC0020 is GDI's plain source-copy raster operation.
            if (!BitBlt(memory, 0, 0, captureWidth, captureHeight, screen, point.X + (int)(width * x), point.Y + (int)(height * y), 0x00CC0020)) return null;
            // The bitmap is deselected before GetDIBits because GDI requires that bitmap not be
            // selected into a DC. Clearing old stops the finally block from selecting it a second
            // time.
            SelectObject(memory, old); old = 0;
            // A negative height requests a top-down layout, so the first row of pixels is the top
            // of the crop. BitCount 32 gives 4 bytes per pixel, with Compression left at zero.
            var info = new BitmapInfo { Size = (uint)Marshal.SizeOf<BitmapInfo>(), Width = captureWidth, Height = -captureHeight, Planes = 1, BitCount = 32 };
            var pixels = new byte[checked(captureWidth * captureHeight * 4)];
            // GetDIBits returns the number of scan lines copied, so anything short of the full
            // height counts as failure.
            if (GetDIBits(memory, bitmap, 0, (uint)captureHeight, pixels, ref info, 0) != captureHeight) return null;
            // The foreground window is checked again so the frame is dropped if focus moved while
            // it was being copied.
            return GetForegroundWindow() == window ? new Frame(pixels, captureWidth, captureHeight) : null;
        }
        finally
        {
            // Only handles that were actually obtained are cleaned up, in reverse order. The
            // screen DC is released on every path after its zero check.
            if (old != 0) _ = SelectObject(memory, old);
            if (bitmap != 0) _ = DeleteObject(bitmap);
            if (memory != 0) _ = DeleteDC(memory);
            _ = ReleaseDC(nint.Zero, screen);
        }
    }

    private sealed class PhysicalPixelScope : IDisposable
    {
        /// <summary>
        /// Switches the calling thread's DPI awareness context and keeps the previous one. A zero
        /// return means the switch failed, and then Dispose restores nothing.
        /// </summary>
        private readonly nint previous = SetThreadDpiAwarenessContext(new nint(-4));
        public void Dispose() { if (previous != 0) _ = SetThreadDpiAwarenessContext(previous); }
    }
    [StructLayout(LayoutKind.Sequential)] private struct Point { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] private struct Rect { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] private struct BitmapInfo
    { public uint Size; public int Width, Height; public ushort Planes, BitCount; public uint Compression, SizeImage; public int XPels, YPels; public uint ColorsUsed, ColorsImportant; }
}

/// <summary>
/// Captura la pantalla solo durante una partida y reconoce los avisos con OCR en un único bucle.
/// Solo observa la imagen.
/// </summary>
public sealed class VisualCaptureSession : IDisposable
{
    /// <summary>
    /// The counter, inMatch, suspended and generation are only touched under sync, because the loop
    /// runs on the thread pool while the setters are called from outside.
    /// </summary>
    private readonly Contador.Engine.Live.VisualChestCounter counter = new();
    private Windows.Media.Ocr.OcrEngine? engine;
    private CancellationTokenSource? cancellation;
    private readonly object sync = new();
    private bool inMatch, suspended;
    /// <summary>
    /// Each iteration records the value it read and commits results only if the value still
    /// matches.
    /// </summary>
    private long generation;

    public event Action<Snapshot>? Updated;

    /// <summary>
    /// Only the first call starts a loop; later calls return early while cancellation is set. If no
    /// OCR language is available, it throws before any loop starts.
    /// </summary>
    public void Start()
    {
        if (cancellation is not null) return;
        engine = Windows.Media.Ocr.OcrEngine.TryCreateFromUserProfileLanguages()
            ?? throw new InvalidOperationException("Windows no tiene un idioma de reconocimiento instalado. Instálalo en Configuración → Hora e idioma.");
        cancellation = new();
        var token = cancellation.Token;
        _ = Task.Run(() => RunAsync(token), token);
    }

    public void SetMatch(bool value)
    {
        lock (sync)
        {
            if (inMatch == value) return;
            inMatch = value;
            // A match change discards in-flight work and restarts the count from zero.
            generation++;
            counter.Reset();
        }
    }

    public void SetPaused(bool value)
    {
        // Pausing or resuming invalidates in-flight work but keeps the count. Setting the same
        // value again changes nothing.
        lock (sync) { if (suspended != value) generation++; suspended = value; }
    }

    private async Task RunAsync(CancellationToken token)
    {
        int tick = 0;
        var roster = System.Diagnostics.Stopwatch.StartNew();
        var diagnostic = "Esperando el primer aviso de experiencia. Los cofres rotos sin aviso se revisan en el replay.";
        IReadOnlyList<string> names = [];
        try
        {
            while (!token.IsCancellationRequested)
            {
                var frame = System.Diagnostics.Stopwatch.StartNew();
                bool active; bool pausedNow; long version;
                // All three values are copied under one lock, so the whole iteration works from a
                // consistent view.
                lock (sync) { active = inMatch && !suspended; pausedNow = suspended; version = generation; }
                var phase = pausedNow ? LiveCountPhase.Paused : LiveCountPhase.Waiting;
                var status = pausedNow ? "Reanuda la detección para continuar contando." : "Activado. El conteo comenzará cuando entres a una partida.";
                if (active)
                {
                    var crop = await Task.Run(() => CaptureActive(false, version, token), token);
                    if (crop is null)
                    {
                        phase = LiveCountPhase.Paused;
                        status = "Vuelve a Fortnite para continuar. Usa el modo de pantalla en ventana sin bordes.";
                    }
                    else
                    {
                        int popupTick = ++tick;
                        // Alternates between the two images. Odd ticks send raw colours and even
                        // ticks the black-and-white thresholded image, so tick 1 is raw and tick 2
                        // is thresholded.
                        var lines = await RecognizeAsync(crop, popupTick % 2 == 0);
                        // This count only feeds the diagnostic text and is computed even when the
                        // observation below is discarded.
                        var diagnosticChests = Contador.Engine.Live.VisualChestCounter.ReadPopup(lines);
                        lock (sync)
                        {
                            // The state is checked again after the awaited OCR, because a setter
                            // may have run in the meantime.
                            if (!token.IsCancellationRequested && version == generation && inMatch && !suspended)
                                counter.Observe(lines);
                        }
                        phase = LiveCountPhase.Counting;
                        status = "Contando los avisos de cofres que aparecen mientras juegas.";
                        diagnostic = diagnosticChests > 0
                            ? $"Aviso de {diagnosticChests} cofre(s) reconocido · OCR {frame.ElapsedMilliseconds} ms."
                            : $"Sin aviso XP/PE de cofre reconocido · OCR {frame.ElapsedMilliseconds} ms. Los rotos sin aviso se revisan al finalizar.";
                    }
                }
                else names = [];

                lock (sync)
                {
                    // Raised inside the lock, so handlers run while sync is held and block
                    // SetMatch, SetPaused and Dispose until they return. A stale generation skips
                    // the update.
                    if (!token.IsCancellationRequested && version == generation)
                        Updated?.Invoke(new(counter.Count, status, names, diagnostic, phase));
                }

                // The roster is read at most every 6 seconds, after the popup update, using the
                // same generation check.
                if (active && roster.Elapsed >= TimeSpan.FromSeconds(6))
                {
                    var rosterFrame = await Task.Run(() => CaptureActive(true, version, token), token);
                    if (rosterFrame is not null) names = Contador.Engine.Live.VisualRoster.Parse(await RecognizeAsync(rosterFrame, false));
                    roster.Restart();
                }
                // Targets a cycle of about 150 ms. An iteration taking 60 ms waits 90 ms, while
                // one taking 200 ms still waits the 20 ms minimum.
                await Task.Delay(Math.Max(20, 150 - (int)Math.Min(150, frame.ElapsedMilliseconds)), token);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            // Any other failure ends the loop after a single Unavailable snapshot; cancellation
            // ends it silently.
            if (!token.IsCancellationRequested)
                Updated?.Invoke(new(counter.Count, "No se pudo continuar el conteo. Desactívalo y vuelve a activarlo; tu historial sigue funcionando.", [], "", LiveCountPhase.Unavailable));
        }
    }

    private FortniteFrameSource.Frame? CaptureActive(bool roster, long version, CancellationToken token)
    {
        // The capture runs inside the lock, so state cannot change between the check and the grab.
        lock (sync)
        {
            return !token.IsCancellationRequested
                && inMatch
                && !suspended
                && generation == version
                ? FortniteFrameSource.Capture(roster)
                : null;
        }
    }

    private async Task<string[]> RecognizeAsync(FortniteFrameSource.Frame frame, bool threshold)
    {
        // Escalar la captura mejora el reconocimiento de texto pequeño sin superar el tamaño máximo del OCR.
        var scale = frame.Width < 900 ? 2 : 1;
        // Frames narrower than 900 pixels are doubled unless that would exceed the OCR limit. For
        // example, a 633×324 popup crop becomes 1266×648.
        if (frame.Width * scale > OcrEngine.MaxImageDimension || frame.Height * scale > OcrEngine.MaxImageDimension) scale = 1;
        int outputWidth = frame.Width * scale, outputHeight = frame.Height * scale;
        var upscaled = new byte[checked(outputWidth * outputHeight * 4)];
        for (int y = 0; y < outputHeight; y++)
        {
            for (int x = 0; x < outputWidth; x++)
            {
                // Nearest-neighbour upscaling: integer division maps each output pixel to its
                // source pixel, so each source pixel fills a scale × scale block.
                int sourceIndex = ((y / scale) * frame.Width + (x / scale)) * 4;
                int targetIndex = (y * outputWidth + x) * 4;
                var blue = frame.Pixels[sourceIndex];
                var green = frame.Pixels[sourceIndex + 1];
                var red = frame.Pixels[sourceIndex + 2];
                // Bright means all three channels are at least 175. The second test needs strong
                // blue and red with green clearly lower than both.
                var brightText = blue >= 175 && green >= 175 && red >= 175;
                var goldText = blue >= 175 && red >= 150 && green >= 85 && blue >= green + 20 && red >= green + 10;
                // Matching pixels become black and all others white, which gives dark text on a
                // white background.
                var value = brightText || goldText ? (byte)0 : (byte)255;
                upscaled[targetIndex] = threshold ? value : blue;
                upscaled[targetIndex + 1] = threshold ? value : green;
                upscaled[targetIndex + 2] = threshold ? value : red;
                upscaled[targetIndex + 3] = 255;
            }
        }
        using var bitmap = new SoftwareBitmap(BitmapPixelFormat.Bgra8, outputWidth, outputHeight, BitmapAlphaMode.Ignore);
        bitmap.CopyFromBuffer(upscaled.AsBuffer());
        var result = await engine!.RecognizeAsync(bitmap);
        // At most the first 40 recognized lines are returned.
        return result.Lines.Take(40).Select(line => line.Text).ToArray();
    }

    public void Dispose()
    {
        cancellation?.Cancel();
        // Bumping the generation after cancelling makes any in-flight iteration drop its results
        // instead of raising Updated.
        lock (sync) { inMatch = false; generation++; counter.Reset(); }
    }
    /// <summary>
    /// Diagnostic and Phase have defaults, so the shorter constructor form yields an empty
    /// diagnostic in the Waiting phase.
    /// </summary>
    public sealed record Snapshot(int Chests, string Status, IReadOnlyList<string> Names, string Diagnostic = "", LiveCountPhase Phase = LiveCountPhase.Waiting);
}

public enum LiveCountPhase { Waiting, Counting, Paused, Unavailable }
