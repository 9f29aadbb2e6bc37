/*
 * Runs a borderless, always-on-top, non-activating popup window on its own STA thread and draws a
 * chest counter into it with GDI, either as a dark rounded panel ("classic") or as colour-keyed
 * outlined text ("hud"). Start creates the window and waits until it is ready. Update, SetStyle,
 * SetAppearance, Toggle, ToggleLock and Stop change the window only by storing state in static
 * fields and posting private WM_APP_* messages, which the window procedure handles on the overlay
 * thread. A posted relayout or appearance change runs Relayout, which measures text, sizes the
 * window, keeps it inside the monitor's work area and repaints at once; painting then reuses the
 * sizes Relayout stored. Locking makes the window layered and mouse-transparent; unlocked, the
 * padlock area takes clicks and the rest drags the window.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace ChestCounter
{
    /// <summary>
    /// Always-on-top transparent counter overlay.
    ///
    /// A plain layered Win32 window (SetLayeredWindowAttributes) with window-wide alpha and a colour key.
    /// A layered window driven by its own message pump is the textbook GDI overlay technique.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class NativeOverlay
    {
        /// <summary>
        /// The overlay thread. It is set by Start and cleared in that thread's finally block, and
        /// Start refuses to run while it is non-null.
        /// </summary>
        static Thread? _thread;
        /// <summary>
        /// Zero whenever no window exists. Public entry points check it before posting, and the
        /// overlay thread resets it when Run ends, whether normally or by exception.
        /// </summary>
        static IntPtr _hwnd;

        /// <summary>
        /// Measured height of the header line, set by the classic Relayout and read both by PaintTo
        /// and by the padlock rectangle's bottom edge.
        /// </summary>
        static int _headerH;

        /// <summary>
        /// Sizes from the last classic Relayout. PaintTo draws with these stored values instead of
        /// measuring again, so the paint matches the window size that was chosen.
        /// </summary>
        static int _bigH, _captionH, _rowH, _col1W, _col2W, _labelW;
        /// <summary>
        /// GDI fonts owned by this class. CreateFonts deletes and recreates every one of them
        /// whenever the scale changes.
        /// </summary>
        static IntPtr _fontHeader, _fontCaption, _fontLabel;
        static IntPtr _brushBorder;
        static IntPtr _fontBig;
        static IntPtr _fontSmall;

        static IntPtr _brushBg;
        static IntPtr _brushLine;

        const string CaptionTotal = "total";

        /// <summary>
        /// Called on the overlay thread with the window's new top-left corner, after a drag or
        /// after Relayout moves the window to keep it on screen.
        /// </summary>
        static Action<int, int>? _onMoved;
        /// <summary>
        /// Called on the overlay thread with the new lock state, but only when ApplyLock runs with
        /// notify set.
        /// </summary>
        static Action<bool>? _onLockChanged;
        /// <summary>
        /// Written by Start before the thread exists and by ApplyLock on the overlay thread. It is
        /// read from other threads through IsLocked, so it is volatile.
        /// </summary>
        static volatile bool _locked;

        // Padlock region in client coords (refreshed on layout).
        static RECT _lockRect;
        /// <summary>
        /// Icon font used to draw the padlock glyphs in both styles.
        /// </summary>
        static IntPtr _fontIcon;
        /// <summary>
        /// Holds the delegate whose function pointer is given to the window class, so the garbage
        /// collector cannot collect it while native code can still call it.
        /// </summary>
        static WndProcDelegate? _wndProc;
        static IntPtr _fontHudBig;
        static IntPtr _fontHudSmall;
        /// <summary>
        /// Display DPI factor multiplied by the size percentage, recomputed in CreateFonts. Every S
        /// and Sc conversion reads it at call time.
        /// </summary>
        static float _scale = 1f;

        const int MinWidth = 240;   // the title must always fit
        /// <summary>
        /// Pad and ColGap are logical pixels and always pass through S before use.
        /// </summary>
        const int Pad = 16;
        const int ColGap = 36;
        /// <summary>
        /// Joins a label to its value in HUD rows. RelayoutStyled measures with the same joined
        /// strings, so measured and painted widths agree.
        /// </summary>
        const string Sep = "  •  ";

        static string Header => L.T("COFFRES", "CHESTS", "COFRES");

        // An overlay either follows our own dark panel, or presents as the familiar HUD: outlined text
        // floating straight over the game, with a button where the padlock sits.
        public static string[] Styles => new[] { "hud", "classic" };

        /// <summary>
        /// Written from any thread by SetStyle and read on the overlay thread through Keyed, hence
        /// volatile.
        /// </summary>
        static volatile string _style = "classic";

        /// <summary>
        /// Array.IndexOf compares strings ordinally, so any name not listed exactly in Styles,
        /// "Classic" included, falls back to "hud". The posted message makes the overlay thread
        /// rebuild fonts, layered attributes and layout for the new look.
        /// </summary>
        public static void SetStyle(string style) {
            var wanted = Array.IndexOf(Styles, style) >= 0 ? style : "hud";
            _style = wanted;
            if (_hwnd != IntPtr.Zero) PostMessageW(_hwnd, WM_APP_APPEARANCE, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// True for every style except "classic". It picks between the panel and HUD code paths in
        /// layout, painting and ApplyLock.
        /// </summary>
        static bool Keyed => _style != "classic";

        // A key colour that never occurs naturally, so it can stand in for "draw nothing here".
        static readonly uint KeyColor = Rgb(1, 0, 1);

        /// <summary>
        /// Both percentages are stored already clamped. CreateFonts reads the size and Alpha reads
        /// the opacity, both on the overlay thread.
        /// </summary>
        static volatile int _sizePercent = 100;
        static volatile int _opacityPercent = 100;

        /// <summary>Changes the size and opacity of the overlay, taking effect straight away.</summary>
        public static void SetAppearance(int sizePercent, int opacityPercent) {
            // Nothing is redrawn here. The overlay thread picks up both values when it handles
            // WM_APP_APPEARANCE.
            _sizePercent = OverlayAppearance.ClampSize(sizePercent);
            _opacityPercent = OverlayAppearance.ClampOpacity(opacityPercent);
            if (_hwnd != IntPtr.Zero) PostMessageW(_hwnd, WM_APP_APPEARANCE, IntPtr.Zero, IntPtr.Zero);
        }

        // Opacity goes through the alpha channel rather than per-pixel, so the text stays crisp however
        // transparent the overlay is — which is the whole point of turning it down.
        static byte Alpha => (byte)Math.Round(_opacityPercent * 255d / 100d);

        /// <summary>
        /// Both properties report false once the overlay thread has exited and cleared the handle.
        /// </summary>
        public static bool IsRunning => _hwnd != IntPtr.Zero;
        public static bool IsVisible => _hwnd != IntPtr.Zero && IsWindowVisible(_hwnd);

        public static void Stop() {
            var thread = _thread;
            if (thread is null) return;
            // WM_APP_STOP destroys the window, and WM_DESTROY posts the quit message that ends
            // Run's loop, so the thread exits on its own.
            if (_hwnd != IntPtr.Zero) PostMessageW(_hwnd, WM_APP_STOP, IntPtr.Zero, IntPtr.Zero);
            // Waits at most three seconds. Stop returns after that even if the thread is still
            // running.
            thread.Join(TimeSpan.FromSeconds(3));
        }

        /// <summary>Ctrl+Shift+O toggles the overlay (false if another app holds the combination).</summary>
        public static bool HotkeyRegistered { get; private set; }

        /// <summary>Ctrl+Shift+L locks/unlocks the overlay. Reliable even over the game, where hitting the padlock by aim is impractical.</summary>
        public static bool LockHotkeyRegistered { get; private set; }

        public static bool IsLocked => _locked;

        public static void Start(int? x, int? y, bool locked, Action<int, int>? onMoved, Action<bool>? onLockChanged) {
            // A second Start while the thread exists is ignored, including its position, lock
            // state and callbacks.
            if (_thread is not null) return;
            _onMoved = onMoved;
            // An x of -10000 or less marks a deliberately off-screen position. Relayout then skips
            // work-area clamping, which would otherwise pull the window back into view. A null x
            // gives false.
            _offscreen = x is -10000 or < -10000;
            _onLockChanged = onLockChanged;
            _locked = locked;
            // Signalled by Run once the window exists and both hotkeys have been tried, so the
            // hotkey properties are meaningful when Start returns.
            var ready = new ManualResetEventSlim();
            _thread = new Thread(() => {
                // Any failure while creating the window is reported on the console, and ready is
                // set so Start does not wait out its full timeout.
                try { Run(x, y, ready); }
                catch (Exception ex) {
                    Console.WriteLine(L.T($"Overlay indisponible : {ex.Message}", $"Overlay unavailable: {ex.Message}", $"Overlay no disponible: {ex.Message}"));
                    ready.Set();
                }
                finally { _hwnd = IntPtr.Zero; LockHotkeyRegistered = HotkeyRegistered = false; _thread = null; }
            }) { IsBackground = true, Name = "Overlay" };
            // Window creation and the message loop run on this thread, which is put in a
            // single-threaded apartment before it starts.
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
            // Waits at most five seconds. On timeout Start returns while the window may still be
            // coming up.
            ready.Wait(TimeSpan.FromSeconds(5));
        }

        
        /// <summary>
        /// Called while the HUD paints, with the device context, left, top and size of a square.
        /// Returning true means the handler drew the icon. False, or no handler at all, makes
        /// PaintStyled draw the built-in Chest instead.
        /// </summary>
        public static Func<IntPtr, int, int, int, bool>? DrawCounterIcon { get; set; }

        /// <summary>
        /// While recording, Current becomes "…", which StateRow treats as "in a match" with no
        /// value yet. Otherwise Current goes back to the last match's value. The result goes
        /// through Update, so it is skipped when nothing changed.
        /// </summary>
        public static void SetMatchPresence(bool recording) {
            Update(_view with {
                CurrentLive = recording,
                Current = recording ? "…" : _view.Last,
                Badge = recording ? "EN PARTIDA" : null,
            });
        }

        public static void Update(OverlayView view) {
            if (view.HasSameContent(_view)) return; // unchanged content must not repaint
            // The view is replaced as a whole reference, so the overlay thread sees either the old
            // view or the new one. Relayout and PaintTo each copy it to a local once per pass.
            _view = view;
            if (_hwnd != IntPtr.Zero) PostMessageW(_hwnd, WM_APP_RELAYOUT, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// The overlay's actual content, captured straight from its own window — no screen
        /// involved, so another app covering the area cannot show up in it.
        /// </summary>
        public static bool Snapshot(string path) {
            // Runs on the caller's thread and returns false when there is no window or its
            // rectangle cannot be read.
            if (_hwnd == IntPtr.Zero || !GetWindowRect(_hwnd, out var r)) return false;
            // The popup has no frame, so the window rectangle gives the client size as well.
            int w = r.Right - r.Left, h = r.Bottom - r.Top;

            // Screen-compatible memory DC and bitmap of the window's size. PrintWindow draws into
            // whatever bitmap is selected in mem.
            IntPtr screen = GetDC(IntPtr.Zero), mem = CreateCompatibleDC(screen);
            IntPtr bmp = CreateCompatibleBitmap(screen, w, h), old = SelectObject(mem, bmp);
            // PW_CLIENTONLY makes the window render itself through WM_PRINTCLIENT into mem, so
            // nothing on screen is read.
            bool ok = PrintWindow(_hwnd, mem, PW_CLIENTONLY);
            // The bitmap is deselected before GetDIBits reads it, as GetDIBits expects a bitmap
            // that is not selected into a DC.
            SelectObject(mem, old);

            // A negative height asks for rows top to bottom, and 32 bits per pixel means four
            // bytes each. A 240×193 window therefore needs 240*193*4 = 185,280 bytes.
            var bi = new BITMAPINFOHEADER {
                biSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf<BITMAPINFOHEADER>(),
                biWidth = w, biHeight = -h, biPlanes = 1, biBitCount = 32,      // top-down BGRA
            };
            var px = new byte[w * h * 4];
            GetDIBits(mem, bmp, 0, (uint)h, px, ref bi, 0 /*DIB_RGB_COLORS*/);

            // Every GDI object made above is released before the file is written.
            DeleteObject(bmp); DeleteDC(mem); ReleaseDC(IntPtr.Zero, screen);
            Png.Write(path, w, h, px);
            // The result reports whether PrintWindow succeeded; the file is written either way.
            return ok;
        }

        /// <summary>
        /// Both requests are posted, so the actual change happens on the overlay thread.
        /// </summary>
        public static void ToggleLock() { if (_hwnd != IntPtr.Zero) PostMessageW(_hwnd, WM_APP_LOCK, IntPtr.Zero, IntPtr.Zero); }
        public static void Toggle()     { if (_hwnd != IntPtr.Zero) PostMessageW(_hwnd, WM_APP_TOGGLE, IntPtr.Zero, IntPtr.Zero); }

        /// <summary>
        /// Runs on the overlay thread: sets up DPI, fonts and brushes, registers the class, creates
        /// the window, signals Start, then pumps messages until WM_QUIT arrives.
        /// </summary>
        static void Run(int? x, int? y, ManualResetEventSlim ready) {
            // Reads _scale when called, so values computed after CreateFonts already include DPI
            // and size.
            int S(int v) => (int)Math.Round(v * _scale);

            // System DPI aware so our coordinates are physical pixels; otherwise Windows
            // DWM-scales the window on high-DPI setups and everything gets blurry.
            try { SetProcessDPIAware(); } catch { }

            // Scale the chrome so the panel, text and icon all grow together on a high-DPI display.
            IntPtr dc = GetDC(IntPtr.Zero);
            // Logical pixels per inch over 96. For example 144 DPI gives 1.5 and 120 DPI gives
            // 1.25.
            _dpiScale = GetDeviceCaps(dc, LOGPIXELSY) / 96f;
            ReleaseDC(IntPtr.Zero, dc);

            // Must come before Relayout, because measuring needs the fonts and the _scale value
            // that CreateFonts sets.
            CreateFonts();
            // The brushes are made on the first run and kept, as the registered class still holds
            // _brushBg after a stop.
            if (_brushBg == IntPtr.Zero) {
                _brushBg          = CreateSolidBrush(Rgb(18, 18, 22));
                _brushBorder      = CreateSolidBrush(Rgb(58, 58, 66));
                _brushLine        = CreateSolidBrush(Rgb(44, 44, 52));
            }

            IntPtr hInstance = GetModuleHandleW(null);
            // Stored in the static field before its pointer goes into the class, so the delegate
            // stays reachable.
            _wndProc = WndProc;
            var wc = new WNDCLASSEXW {
                cbSize = (uint)Marshal.SizeOf<WNDCLASSEXW>(),
                lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_wndProc),
                hInstance = hInstance,
                hCursor = LoadCursorW(IntPtr.Zero, IDC_SIZEALL),
                hbrBackground = _brushBg,
                lpszClassName = "ChestCounterOverlay",
            };
            // In a second run within the same process, registration fails because the class
            // already exists, and the existing class is used unchanged.
            ushort atom = RegisterClassExW(ref wc);
            if (atom == 0 && Marshal.GetLastWin32Error() != 1410 /* class already registered */)
                throw new InvalidOperationException("RegisterClassEx failed");

            // Placeholder size only. Relayout replaces it before the window is first shown.
            int w = S(MinWidth), h = S(90);
            // Topmost, kept off the taskbar by the tool-window style, and never activated by
            // clicks, so the foreground window keeps focus. Without a saved position the window
            // starts 24 logical pixels from the top-left corner.
            _hwnd = CreateWindowExW(
                WS_EX_TOPMOST | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE,
                wc.lpszClassName, L.T("Coffres", "Chests", "Cofres"), WS_POPUP,
                x ?? S(24), y ?? S(24), w, h, IntPtr.Zero, IntPtr.Zero, hInstance, IntPtr.Zero);
            if (_hwnd == IntPtr.Zero) throw new InvalidOperationException("CreateWindowEx failed");

            // Lock state, alpha and colour key are applied before the first layout and show, so
            // the window appears with them already in place.
            ApplyLock(_hwnd, _locked, notify: false);
            Relayout(_hwnd);
            // Shown without activation, for the same reason the window has WS_EX_NOACTIVATE.
            ShowWindow(_hwnd, SW_SHOWNOACTIVATE);

            // Registration fails if another application already owns the combination. The flags
            // only record the outcome, and the console messages offer a different hint when a
            // hotkey is missing.
            HotkeyRegistered = RegisterHotKey(_hwnd, HOTKEY_TOGGLE, MOD_CONTROL | MOD_SHIFT | MOD_NOREPEAT, VK_O);
            LockHotkeyRegistered = RegisterHotKey(_hwnd, HOTKEY_LOCK, MOD_CONTROL | MOD_SHIFT | MOD_NOREPEAT, VK_L);
            ready.Set();

            // GetMessageW returns 0 for WM_QUIT and -1 on error, and both end the loop and let Run
            // return.
            while (GetMessageW(out var msg, IntPtr.Zero, 0, 0) > 0) {
                TranslateMessage(ref msg);
                DispatchMessageW(ref msg);
            }
        }

        /// <summary>
        /// Called once in Run and again on every WM_APP_APPEARANCE, always on the overlay thread.
        /// </summary>
        static void CreateFonts() {
            // Fonts are re-created from scratch here so this doubles as the reaction to a DPI change,
            // and the previous ones are freed or it would leak one set of GDI objects per change.
            if (_fontBig   != IntPtr.Zero) DeleteObject(_fontBig);   if (_fontSmall   != IntPtr.Zero) DeleteObject(_fontSmall);
            if (_fontHeader != IntPtr.Zero) DeleteObject(_fontHeader); if (_fontCaption != IntPtr.Zero) DeleteObject(_fontCaption); if (_fontLabel != IntPtr.Zero) DeleteObject(_fontLabel);
            if (_fontIcon != IntPtr.Zero) DeleteObject(_fontIcon);
            if (_fontHudBig != IntPtr.Zero) DeleteObject(_fontHudBig);
            if (_fontHudSmall != IntPtr.Zero) DeleteObject(_fontHudSmall);

            // Combines both factors. For example DPI 1.25 with size 120 gives 1.25 * 120 / 100 =
            // 1.5.
            _scale = _dpiScale * _sizePercent / 100;
            // Everything is specified in logical pixels and multiplied out, rather than hard-coded, so
            // the chrome scales as a whole and a user's size setting composes with the display's own.
            static int S(int v) => (int)Math.Round(v * _scale);

            // A negative height asks CreateFontW for that character height in pixels rather than
            // the cell height.
            _fontBig     = CreateFontW(-S(38), 0, 0, 0, FW_EXTRABOLD, 0, 0, 0, DEFAULT_CHARSET, 0, 0, CLEARTYPE_QUALITY, 0, "Segoe UI");
            _fontSmall   = CreateFontW(-S(14), 0, 0, 0, FW_MEDIUM,   0, 0, 0, DEFAULT_CHARSET, 0, 0, CLEARTYPE_QUALITY, 0, "Segoe UI");
            _fontHeader  = CreateFontW(-S(12), 0, 0, 0, FW_BOLD,     0, 0, 0, DEFAULT_CHARSET, 0, 0, CLEARTYPE_QUALITY, 0, "Segoe UI");
            _fontCaption = CreateFontW(-S(11), 0, 0, 0, FW_SEMIBOLD, 0, 0, 0, DEFAULT_CHARSET, 0, 0, CLEARTYPE_QUALITY, 0, "Segoe UI");
            _fontLabel   = CreateFontW(-S(13), 0, 0, 0, FW_SEMIBOLD, 0, 0, 0, DEFAULT_CHARSET, 0, 0, CLEARTYPE_QUALITY, 0, "Segoe UI");
            _fontIcon    = CreateFontW(-S(14), 0, 0, 0, FW_NORMAL,   0, 0, 0, DEFAULT_CHARSET, 0, 0, CLEARTYPE_QUALITY, 0, "Segoe MDL2 Assets");
            // The two HUD fonts pass 1 as the italic flag and ask for antialiased quality instead
            // of ClearType.
            _fontHudBig  = CreateFontW(-S(40), 0, 0, 0, FW_BOLD,     1, 0, 0, DEFAULT_CHARSET, 0, 0, ANTIALIASED_QUALITY, 0, "Bahnschrift Condensed");
            _fontHudSmall = CreateFontW(-S(18), 0, 0, 0, FW_SEMIBOLD, 1, 0, 0, DEFAULT_CHARSET, 0, 0, ANTIALIASED_QUALITY, 0, "Bahnschrift SemiCondensed");
        }

        /// <summary>
        /// Only ever called on the overlay thread, through DispatchMessageW in Run's loop or
        /// directly by the system for sent messages.
        /// </summary>
        static IntPtr WndProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam) {
            switch (msg) {
                case WM_NCHITTEST: {
                    // Padlock takes clicks; the rest of the overlay drags it.
                    GetWindowRect(hwnd, out var wr);
                    // lParam holds screen coordinates. Casting to short keeps negative values on
                    // monitors left of or above the primary one, so a low word of 0xFFF6 gives
                    // -10. The window's top-left is then subtracted.
                    int sx = (short)((long)lParam & 0xFFFF) - wr.Left;   // x is the low word and signed; y the high word
                    int sy = (short)(((long)lParam >> 16) & 0xFFFF) - wr.Top;
                    // With the window at (100, 200) and the cursor at (320, 210), the point is
                    // (220, 10). That falls inside a classic padlock of 206..234 by 6..34, so the
                    // result is HTCLIENT. HTCAPTION lets the system drag the window.
                    return sx >= _lockRect.Left && sx < _lockRect.Right && sy >= _lockRect.Top && sy < _lockRect.Bottom
                        ? HTCLIENT : HTCAPTION;
                }
                // The hand only appears over the padlock — the one part that takes clicks.
                case WM_SETCURSOR:
                    // The low word of lParam is the hit-test code from WM_NCHITTEST. Returning 1
                    // stops the default handler from setting the class's size-all cursor.
                    if ((lParam.ToInt64() & 0xFFFF) == HTCLIENT) {
                        SetCursor(LoadCursorW(IntPtr.Zero, IDC_HAND));
                        return new IntPtr(1);
                    }
                    return DefWindowProcW(hwnd, msg, wParam, lParam);
                // Left click: only the padlock gets here (the rest of the window is its caption).
                case WM_LBUTTONUP:
                    // Always locks rather than toggling. Once locked, clicks pass through the
                    // window, so unlocking comes only from the hotkey or ToggleLock.
                    ApplyLock(hwnd, locked: true, notify: true);
                    return IntPtr.Zero;
                case WM_APP_LOCK:
                    ApplyLock(hwnd, !_locked, notify: true);
                    return IntPtr.Zero;
                // A right click anywhere outside the padlock arrives as a non-client click,
                // because that area reports itself as caption.
                case WM_NCRBUTTONUP:            // right click → we hide it
                    SetVisible(hwnd, false);
                    return IntPtr.Zero;
                case WM_HOTKEY:
                    // wParam carries the hotkey's id: HOTKEY_LOCK toggles the lock, and any other
                    // id toggles visibility.
                    if (wParam.ToInt32() == HOTKEY_LOCK) ApplyLock(hwnd, !_locked, notify: true);
                    else SetVisible(hwnd, !IsWindowVisible(hwnd));
                    return IntPtr.Zero;
                case WM_EXITSIZEMOVE: { // user dragged it; remember where
                    // Reports the position only after a drag ends, not on every move.
                    if (GetWindowRect(hwnd, out var wr)) _onMoved?.Invoke(wr.Left, wr.Top);
                    return IntPtr.Zero;
                }
                case WM_APP_STOP:
                    // DestroyWindow must run on the thread that created the window, which is why
                    // Stop posts this message instead of calling it.
                    DestroyWindow(hwnd);
                    return IntPtr.Zero;
                case WM_APP_TOGGLE:
                    SetVisible(hwnd, !IsWindowVisible(hwnd));
                    return IntPtr.Zero;
                case WM_APP_RELAYOUT:
                    Relayout(hwnd);
                    return IntPtr.Zero;
                case WM_APP_APPEARANCE:
                    // Recomputes _scale and every font from the new size setting.
                    CreateFonts();
                    _stableW = 0; // new sizes — never hold on to the old width
                    // Re-evaluates layered, alpha and colour key for the new opacity and style,
                    // without firing the lock callback.
                    ApplyLock(hwnd, _locked, notify: false); // opacity and colour key hinge on this
                    Relayout(hwnd);
                    return IntPtr.Zero;
                case WM_PAINT:
                    Paint(hwnd);
                    return IntPtr.Zero;
                case WM_PRINTCLIENT:
                    PaintTo(hwnd, wParam);      // PrintWindow lands here, not in WM_PAINT
                    return IntPtr.Zero;
                case WM_DESTROY:
                    UnregisterHotKey(hwnd, HOTKEY_TOGGLE);
                    UnregisterHotKey(hwnd, HOTKEY_LOCK);
                    // Posts WM_QUIT, which ends the loop in Run.
                    PostQuitMessage(0);
                    return IntPtr.Zero;
            }
            return DefWindowProcW(hwnd, msg, wParam, lParam);
        }

        // Locking is the whole point of this being an overlay: while locked mouse events fall straight
        // through to whatever is beneath instead of being handled at all. Unlocked, the window takes
        // its own drags.
        static void ApplyLock(IntPtr hwnd, bool locked, bool notify) {
            _locked = locked;
            byte alpha = Alpha;
            // Classic, unlocked, at 100 % opacity is the only case without the layered style.
            // Locking, lowering opacity or switching to the HUD each turns it on. For example,
            // classic at 80 % opacity is layered with alpha 204 and no colour key.
            bool layered = locked || alpha < 255 || Keyed;
            long ex = GetWindowLongPtrW(hwnd, GWL_EXSTYLE);
            ex = layered ? ex | WS_EX_LAYERED : ex & ~(long)WS_EX_LAYERED;
            // WS_EX_TRANSPARENT is set only while locked, and since locking also forces the
            // layered style, mouse input then falls through to the window beneath.
            ex = locked  ? ex | WS_EX_TRANSPARENT : ex & ~(long)WS_EX_TRANSPARENT;
            SetWindowLongPtrW(hwnd, GWL_EXSTYLE, (IntPtr)ex);
            // Alpha applies to the whole window, so a non-opaque setting must take the layered path.
            // Colour keying on top makes everything *but* the HUD genuinely transparent.
            if (layered)
                SetLayeredWindowAttributes(hwnd, KeyColor, alpha, Keyed ? LWA_COLORKEY | LWA_ALPHA : LWA_ALPHA);
            // SWP_FRAMECHANGED makes the new extended styles take effect, and the window is put
            // back in the topmost band at the same time.
            SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE | SWP_FRAMECHANGED);
            // Forces a repaint, because the padlock glyph and the HUD's unlocked panel both depend
            // on _locked.
            InvalidateRect(hwnd, IntPtr.Zero, true);
            if (notify) {
                _onLockChanged?.Invoke(locked);
                // The unlock hint depends on whether the lock hotkey was registered, pointing at
                // the counter's own control otherwise.
                Console.WriteLine(locked
                    ? L.T("Overlay verrouillé : la souris passe au travers. " + (LockHotkeyRegistered ? "Ctrl+Maj+L" : "« Déverrouiller l'overlay » dans le compteur") + " pour le déverrouiller.", "Overlay locked: the mouse goes through it. " + (LockHotkeyRegistered ? "Ctrl+Shift+L" : "\"Unlock the overlay\" in the counter") + " to unlock it.", "Overlay bloqueado: el ratón lo atraviesa. " + (LockHotkeyRegistered ? "Ctrl+Mayús+L" : "«Desbloquear el overlay» en el contador") + " para desbloquearlo.")
                    : L.T("Overlay déverrouillé : clic gauche maintenu pour le déplacer, cadenas pour le reverrouiller.", "Overlay unlocked: hold the left mouse button to move it, click the padlock to lock it again.", "Overlay desbloqueado: arrástralo con el clic izquierdo; el candado lo vuelve a bloquear."));
            }
        }

        /// <summary>
        /// Showing puts the window back in the topmost band without activating it. Hiding prints
        /// how to bring it back, naming the hotkey only if it was registered.
        /// </summary>
        static void SetVisible(IntPtr hwnd, bool visible)
        {
            if (visible) {
                ShowWindow(hwnd, SW_SHOWNOACTIVATE);
                SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0,
                    SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
            } else {
                ShowWindow(hwnd, SW_HIDE);
                Console.WriteLine(HotkeyRegistered
                    ? L.T($"Overlay masqué : Ctrl+Maj+O (n'importe où) pour le réafficher.", $"Overlay hidden: Ctrl+Shift+O (anywhere) to show it again.", $"Overlay oculto: Ctrl+Mayús+O (desde cualquier sitio) para volver a mostrarlo.")
                    : L.T($"Overlay masqué : « Afficher l'overlay » dans le compteur pour le réafficher.", $"Overlay hidden: \"Show the overlay\" in the counter to show it again.", $"Overlay oculto: «Mostrar el overlay» en el contador para volver a mostrarlo."));
            }
        }

        /// <summary>Width/height of a string in the given GDI font.</summary>
        static int TextWidth(IntPtr hdc, IntPtr font, string text, out int height) {
            SelectObject(hdc, font);
            var rc = new RECT();
            // An empty string is measured as a single space, so its height matches the font's line
            // height instead of collapsing to zero.
            DrawTextW(hdc, text.Length == 0 ? " " : text, -1, ref rc, DT_CALCRECT | DT_SINGLELINE | DT_NOPREFIX);
            height = rc.Bottom - rc.Top;
            return rc.Right - rc.Left;
        }

        /// <summary>
        /// Set once by Start from the requested x. While true, both layout paths leave the position
        /// as it is.
        /// </summary>
        static bool _offscreen;
        /// <summary>
        /// Reset to zero on WM_APP_APPEARANCE. Both styles share it, and a style change always goes
        /// through that reset.
        /// </summary>
        static int _stableW;                                                  // the panel's width, kept once fitted

        /// <summary>Sizes and places the window, then pushes a fresh frame to the compositor.</summary>
        static void Relayout(IntPtr hwnd) {
            // Local copy of the scaling helper, reading _scale at call time.
            int S(int y) => (int)Math.Round(y * _scale);

            if (Keyed) { RelayoutStyled(hwnd); return; }
            var v = _view;                                   // one consistent snapshot
            IntPtr hdc = GetDC(hwnd);
            try {
                // Header text plus padding, plus the badge when there is one, plus 30 scaled
                // pixels left for the padlock. Measuring the header also sets _headerH.
                int headerW = TextWidth(hdc, _fontHeader, Header, out _headerH) + S(Pad)
                    + (v.Badge is not null ? TextWidth(hdc, _fontHeader, v.Badge, out _) : 0) + S(30);

                // The first column is as wide as the larger of the big total and its caption, and
                // measuring sets _bigH and _captionH.
                _col1W = Math.Max(TextWidth(hdc, _fontBig, v.Total, out _bigH),
                                  TextWidth(hdc, _fontCaption, CaptionTotal, out _captionH));
                // Both possible captions are measured, so the column does not change width when
                // the caption switches between them. A null Current is measured as "—", the same
                // text PaintTo draws.
                _col2W = Math.Max(TextWidth(hdc, _fontBig, v.Current ?? "—", out _),
                                  Math.Max(TextWidth(hdc, _fontCaption, v.CurrentCaption, out _),
                                           TextWidth(hdc, _fontCaption, OverlayModel.LastMatchCaption, out _)));
                int row1W = _col1W + S(ColGap) + _col2W;

                // Row measures are reset on each pass. Each row's width is its value plus, when
                // present, a gap of 6 and the detail text.
                _labelW = 0; int valueW = 0; _rowH = 0;
                foreach (var row in v.Rows) {
                    _labelW = Math.Max(_labelW, TextWidth(hdc, _fontLabel, row.Label, out int lh));
                    valueW  = Math.Max(valueW, TextWidth(hdc, _fontSmall, row.Value, out int vh)
                                               + (row.Detail is not null ? S(6) + TextWidth(hdc, _fontCaption, row.Detail, out _) : 0));
                    _rowH = Math.Max(_rowH, Math.Max(lh, vh));
                }
                // 12 scaled pixels separate labels from values. With no rows the row width is 0
                // and the rows section adds no height.
                int rowsW = v.Rows.Count > 0 ? _labelW + S(12) + valueW : 0;

                // Re-measured on every refresh — but never smaller than the last content's width, so
                // a longer title passes briefly and shrinking back cannot jump it off-screen for a frame.
                // Cleared when a new font is selected, so a smaller scale still fits.
                int width = Math.Max(_stableW, Math.Max(S(MinWidth), Math.Max(headerW, Math.Max(row1W, rowsW)) + 2 * S(Pad)));
                _stableW = width;
                // For example, header 16, big 51 and caption 15 give 12 + 16 + 6 + 51 + 15 + 12 =
                // 112. Three rows of height 18 then add 1 + 10 + 3 * 22 + 4 = 81, for 193.
                int height = S(12) + _headerH + S(6) + _bigH + _captionH + S(12);
                if (v.Rows.Count > 0) height += 1 + S(10) + v.Rows.Count * (_rowH + S(4)) + S(4);

                // Where the padlock is, so a click there reaches it.
                _lockRect = new RECT { Left = width - S(Pad) - S(18), Top = S(6), Right = width - S(6), Bottom = S(12) + _headerH + S(6) };

                // And that moving the panel keeps it within the visible screen area.
                GetWindowRect(hwnd, out var win);
                int x = win.Left, y = win.Top;
                var mon = new MONITORINFO { cbSize = (uint)Marshal.SizeOf<MONITORINFO>() };
                // Uses the work area of the monitor nearest the window, so the taskbar is avoided.
                // Skipped entirely for an off-screen start.
                if (!_offscreen && GetMonitorInfoW(MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST), ref mon)) {
                    var wa = mon.rcWork;
                    // Anchored to whichever edge it is on rather than clamped, so a position carried over
                    // from a higher monitor does not push the counter off the edge of this one.
                    if (win.Right - win.Left > 0 && (win.Left + win.Right) / 2 > (wa.Left + wa.Right) / 2) x = win.Right - width;
                    // Clamping runs after anchoring. Continuing the example, min(1540, 1920 - 300)
                    // keeps 1540.
                    x = Math.Max(wa.Left, Math.Min(x, wa.Right - width));
                    y = Math.Max(wa.Top, Math.Min(y, wa.Bottom - height));
                }

                SetWindowPos(hwnd, HWND_TOPMOST, x, y, width, height, SWP_NOACTIVATE);
                int radius = S(18); // scaled with the rest, or the panel's corners stop matching its edge
                // Corners are rounded by a window region one pixel larger than the panel. After
                // SetWindowRgn the system owns the region, so it is not deleted here.
                SetWindowRgn(hwnd, CreateRoundRectRgn(0, 0, width + 1, height + 1, radius, radius), true);
                // Any move forced by clamping or anchoring is reported, so the stored position
                // follows what is on screen.
                if (x != win.Left || y != win.Top) _onMoved?.Invoke(x, y);
            } finally { ReleaseDC(hwnd, hdc); }
            // Invalidation plus UpdateWindow make the repaint run synchronously here, using the
            // sizes just stored.
            InvalidateRect(hwnd, IntPtr.Zero, true);
            UpdateWindow(hwnd);     // push the new frame now, not on the next input message
        }

        /// <summary>
        /// Selects the font, sets the colour and draws one unprefixed line clipped to the given
        /// rectangle. The align flags pick the edge the text sits on.
        /// </summary>
        static void Text(IntPtr hdc, IntPtr font, uint color, string text, int left, int top, int right, int bottom, uint align = DT_LEFT) {
            SelectObject(hdc, font);
            SetTextColor(hdc, color);
            var rc = new RECT { Left = left, Top = top, Right = right, Bottom = bottom };
            DrawTextW(hdc, text, -1, ref rc, DT_SINGLELINE | DT_NOPREFIX | align);
        }

        /// <summary>
        /// Serves WM_PAINT; BeginPaint and EndPaint bracket the shared drawing code.
        /// </summary>
        static void Paint(IntPtr hwnd) {
            IntPtr hdc = BeginPaint(hwnd, out var ps);
            try { PaintTo(hwnd, hdc); } finally { EndPaint(hwnd, ref ps); }
        }

        /// <summary>
        /// Draws the whole client area into any DC. WM_PAINT reaches it through Paint, and
        /// PrintWindow reaches it through WM_PRINTCLIENT.
        /// </summary>
        static void PaintTo(IntPtr hwnd, IntPtr hdc) {
            int S(int t) => (int)Math.Round(t * _scale);

            if (Keyed) { PaintStyled(hwnd, hdc); return; }

            var v = _view;
            GetClientRect(hwnd, out var rc);
            // The panel background is painted fully each time, then text is drawn with a
            // transparent background over it.
            FillRect(hdc, ref rc, _brushBg);
            SetBkMode(hdc, TRANSPARENT);

            int left = S(Pad), right = rc.Right - S(Pad), top = S(12);
            // Frame the panel inside its own rounded corners
            var border = CreateRoundRectRgn(0, 0, rc.Right + 1, rc.Bottom + 1, S(18), S(18));
            FrameRgn(hdc, border, _brushBorder, 1, 1);
            DeleteObject(border);

            // ---- Header: badge + lock ----
            Text(hdc, _fontHeader, Rgb(150, 150, 162), Header, left, top, right, top + _headerH);
            // The badge is right-aligned and ends six scaled pixels before the padlock, sharing
            // the header line.
            if (v.Badge is not null)
                Text(hdc, _fontHeader, Rgb(96, 214, 128), v.Badge, left, top, _lockRect.Left - S(6), top + _headerH, DT_RIGHT);

            // Padlock glyph (locked / unlocked)
            SelectObject(hdc, _fontIcon);
            // The glyph is dimmer while locked and brighter while unlocked, and it is centred in
            // _lockRect so it sits where the hit test expects clicks.
            SetTextColor(hdc, _locked ? Rgb(96, 96, 106) : Rgb(200, 200, 208));
            var padlock = _lockRect;
            DrawTextW(hdc, _locked ? "\uE72E" /* Lock */ : "\uE785" /* Unlock */, -1, ref padlock, DT_CENTER | DT_VCENTER | DT_SINGLELINE | DT_NOPREFIX);
            top += _headerH + S(6);

            // ---- Two big values side by side ----
            int col2 = left + _col1W + S(ColGap);
            // The one-pixel shift left and four pixels of slack on the right keep the large glyphs
            // from being clipped at their rectangle's edge.
            Text(hdc, _fontBig,   Rgb(242, 184, 75),  v.Total,           left - S(1), top, left + _col1W + S(4),  top + _bigH);
            Text(hdc, _fontBig,   v.Current is null ? Rgb(80, 80, 92) : (v.CurrentLive ? Rgb(110, 224, 150) : Rgb(226, 226, 232)),
                 v.Current ?? "—",                 col2 - S(1),         top, right + S(4),  top + _bigH);

            // thin divider between the two columns
            var vline = new RECT { Left = left + _col1W + S(ColGap) / 2, Top = top + S(8), Right = left + _col1W + S(ColGap) / 2 + 1, Bottom = top + _bigH + _captionH };
            FillRect(hdc, ref vline, _brushLine);
            top += _bigH;

            Text(hdc, _fontCaption, Rgb(130, 130, 142), CaptionTotal, left, top, left + _col1W + S(4), top + _captionH);
            Text(hdc, _fontCaption, Rgb(130, 130, 142), v.CurrentCaption, col2, top, right + S(4), top + _captionH);
            top += _captionH + S(12);

            // Rows get a one-pixel separator, then labels in a column _labelW wide and values 12
            // scaled pixels to their right, each row _rowH + 4 tall.
            if (v.Rows.Count > 0) {
                var sep = new RECT { Left = left, Top = top, Right = right, Bottom = top + 1 };
                FillRect(hdc, ref sep, _brushLine);
                top += 1 + S(10);
                foreach (var row in v.Rows) {
                    Text(hdc, _fontLabel, Rgb(130, 130, 142), row.Label, left, top, left + _labelW, top + _rowH);
                    int valueLeft = left + _labelW + S(12);
                    Text(hdc, _fontSmall, row.Treasure ? Rgb(196, 160, 255) : Rgb(226, 226, 232),
                         row.Value, valueLeft, top, right + S(4), top + _rowH);
                    if (row.Detail is not null) {
                        // The value is re-measured here because Relayout kept only the widest
                        // value, while the detail must start right after this row's own value.
                        int valueW = TextWidth(hdc, _fontSmall, row.Value, out _);
                        int detailLeft = valueLeft + valueW + S(6);
                        Text(hdc, _fontCaption, Rgb(130, 130, 142), row.Detail,
                             detailLeft, top, right + S(4), top + _rowH - S(2), DT_BOTTOM);
                    }
                    top += _rowH + S(4);
                }
            }
        }

        // ---------- The HUD look (Apex-style: colour-keyed, outlined text) ----------

        static float _dpiScale = 1f;             // 1, 1.25, 1.5 … — where DPI awareness puts us

        /// <summary>
        /// One HUD status line. Dot asks PaintStyled to draw the round indicator left of the label.
        /// </summary>
        sealed record HudRow(string Label, string Value, bool Dot);

        /// <summary>The HUD's leading status line; "visual" stands in while reading pixels.</summary>
        static HudRow StateRow(OverlayView v) {
            if (v.CurrentLive && v.VisualEstimate is not null)
                return new HudRow("Visual (aprox.)", v.VisualEstimate, true);
            if (v.CurrentLive) {
                var cur = v.Current;
                if (cur is not null && cur != "…") return new HudRow(L.T("En direct", "Live", "En directo"), cur, true);
            }
            return v.CurrentLive ? new HudRow(L.T("En partie", "In a match", "En partida"), "", true)
                                 : new HudRow(L.T("État", "Status", "Estado"), L.T("En attente", "Waiting", "Esperando"), false);
        }

        // Scales a designed-at-100% constant into window pixels — honouring both DPI awareness
        // and the overlay's own size setting, so the HUD grows together.
        static int Sc(double v) => (int)Math.Round(v * _scale);

        // HUD text sizes, kept between passes because measuring and painting happen separately.
        static int _hudBigH;
        static int _hudSmallH;

        /// <summary>
        /// HUD counterpart of Relayout: measures, sizes, anchors and clamps the window the same
        /// way, but uses no rounded region and puts the padlock column on the left.
        /// </summary>
        static void RelayoutStyled(IntPtr hwnd) {
            var v = _view;
            IntPtr hdc = GetDC(hwnd);
            try {
                int pad = Sc(8);          // clear of the edge, so nothing is cut when set over the whole screen
                int lockCol = Sc(22);     // width reserved for the padlock, at the left edge
                int blockW = TextWidth(hdc, _fontHudBig, v.Total, out _hudBigH);
                var state = StateRow(v);
                // The width of the widest of the five rows. The status row adds 14 scaled pixels
                // for its dot, and measuring it sets _hudSmallH.
                int rowsW = new[] {
                    Sc(14) + TextWidth(hdc, _fontHudSmall, state.Label + Sep + state.Value, out _hudSmallH),
                    TextWidth(hdc, _fontHudSmall, L.T("Cette session", "This session", "Esta sesión") + Sep + v.Session, out _),
                    TextWidth(hdc, _fontHudSmall, L.T("Dernière partie", "Last match", "Última partida") + Sep + (v.Last ?? "—"), out _),
                    TextWidth(hdc, _fontHudSmall, L.T("Équipe (dernière)", "Team (last)", "Equipo (última)") + Sep + (v.LastTeamChests ?? "—"), out _),
                    TextWidth(hdc, _fontHudSmall, L.T("Trésors", "Treasures", "Tesoros") + Sep + v.Treasures, out _),
                }.Max();

                // At scale 1, with a total 60 wide and the widest row 150: the icon side is 34 + 8
                // + 60 = 102, so width = 22 + 8 + 150 + 8 + 14 = 202.
                int width = lockCol + pad + Math.Max(Sc(34) + Sc(8) + blockW, rowsW) + pad + Sc(14);
                // One big line and five small lines, each followed by a two-pixel gap. Heights 48
                // and 22 give 8 + 48 + 5 * 24 + 8 = 184.
                int height = pad + _hudBigH + 5 * (_hudSmallH + Sc(2)) + pad;
                // Shares the same never-shrink rule as the classic layout and the same reset on
                // appearance changes.
                width = Math.Max(_stableW, width);          // never shrink on a smaller refresh
                _stableW = width;

                // The whole left strip, top to bottom, is the clickable padlock area in this
                // style.
                _lockRect = new RECT { Left = Sc(2), Top = 0, Right = lockCol, Bottom = height };

                GetWindowRect(hwnd, out var win);
                int x = win.Left, y = win.Top;
                var mon = new MONITORINFO { cbSize = (uint)Marshal.SizeOf<MONITORINFO>() };
                if (!_offscreen && GetMonitorInfoW(MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST), ref mon)) {
                    var wa = mon.rcWork;
                    // Same right-edge anchoring and work-area clamping as the classic layout.
                    if (win.Right - win.Left > 0 && (win.Left + win.Right) / 2 > (wa.Left + wa.Right) / 2) x = win.Right - width;
                    x = Math.Max(wa.Left, Math.Min(x, wa.Right - width));
                    y = Math.Max(wa.Top, Math.Min(y, wa.Bottom - height));
                }

                SetWindowPos(hwnd, HWND_TOPMOST, x, y, width, height, SWP_NOACTIVATE);
                SetWindowRgn(hwnd, IntPtr.Zero, true); // no panel to round off, and a stale region would clip the text
                if (x != win.Left || y != win.Top) _onMoved?.Invoke(x, y);
            } finally { ReleaseDC(hwnd, hdc); }

            InvalidateRect(hwnd, IntPtr.Zero, true);
            UpdateWindow(hwnd);
        }

        /// <summary>Apex-style text: a black halo around a coloured fill, drawn over whatever is behind it.</summary>
        static void Outlined(IntPtr hdc, IntPtr font, uint color, string text, int left, int top, int right, int bottom, uint align, bool thin = false) {
            SelectObject(hdc, font);
            // Outline thickness: 1 for thin text, otherwise 1.6 scaled and at least 1.
            int o = thin ? 1 : Math.Max(1, Sc(1.6));
            SetTextColor(hdc, Rgb(11, 15, 24));
            // The loops extend one pixel further down than up, so the outline sits slightly
            // heavier below. Only offsets on the edge of that box are drawn: 11 draws for o = 1
            // and 21 for o = 2.
            for (int dx = -o; dx <= o; dx++)
                for (int dy = -o; dy <= o + 1; dy++)
                    if (Math.Abs(dx) == o || Math.Abs(dy) >= o) {
                        var r = new RECT { Left = left + dx, Top = top + dy, Right = right + dx, Bottom = bottom + dy };
                        DrawTextW(hdc, text, -1, ref r, DT_SINGLELINE | DT_NOPREFIX | DT_NOCLIP | align);
                    }
            SetTextColor(hdc, color);
            var rc = new RECT { Left = left, Top = top, Right = right, Bottom = bottom };
            DrawTextW(hdc, text, -1, ref rc, DT_SINGLELINE | DT_NOPREFIX | DT_NOCLIP | align);
        }

        /// <summary>The in-game chest, drawn directly — standing in for when the counter's own
        /// artwork is not available, so the HUD does not lose its icon entirely in that case.</summary>
        static void Chest(IntPtr hdc, int x, int y, int w, int h, uint body, uint lid, uint latch, uint outline) {
            IntPtr pen = CreatePen(PS_SOLID, Math.Max(1, Sc(1.5)), outline);
            IntPtr oldPen = SelectObject(hdc, pen);

            // The lid takes 42 % of the height. A 34-pixel icon gives a lid of 14.
            int lidH = (int)(h * 0.42);
            IntPtr lidBrush = CreateSolidBrush(lid);
            IntPtr oldBrush = SelectObject(hdc, lidBrush);
            // The chord runs from the right middle point to the left middle point of an ellipse
            // twice the lid's height, so with GDI's default counter-clockwise arcs it fills the
            // upper half as a domed lid.
            Chord(hdc, x, y, x + w, y + 2 * lidH, x + w, y + lidH, x, y + lidH);

            IntPtr bodyBrush = CreateSolidBrush(body);
            SelectObject(hdc, bodyBrush);
            RoundRect(hdc, x, y + lidH, x + w, y + h, Sc(4), Sc(4));

            IntPtr latchBrush = CreateSolidBrush(latch);
            SelectObject(hdc, latchBrush);
            // The latch is a fifth of the width and at least 3, centred, and straddles the lid
            // line. For a 34-pixel chest that is 6 wide, from 2 above the line to 8 below it.
            int latchW = Math.Max(3, w / 5);
            Rectangle(hdc, x + (w - latchW) / 2, y + lidH - Sc(2), x + (w + latchW) / 2, y + lidH + Math.Max(4, h / 4));

            // The original pen and brush are selected back before deleting, since GDI objects must
            // not be deleted while selected into a DC.
            SelectObject(hdc, oldBrush); SelectObject(hdc, oldPen);
            DeleteObject(lidBrush); DeleteObject(bodyBrush); DeleteObject(latchBrush); DeleteObject(pen);
        }

        /// <summary>A five-pointed star, for the treasure counter.</summary>
        static void Star(IntPtr hdc, int cx, int cy, int r, uint fill, uint outline) {
            var points = new POINT[10];
            for (int i = 0; i < 10; i++) {
                // Screen y grows downwards, so -π/2 puts the first outer point above the centre.
                double angle = -Math.PI / 2 + i * Math.PI / 5;
                double radius = i % 2 == 0 ? r : r * 0.45;
                points[i] = new POINT {
                    X = cx + (int)Math.Round(radius * Math.Cos(angle)),
                    Y = cy + (int)Math.Round(radius * Math.Sin(angle))
                };
            }
            IntPtr pen = CreatePen(PS_SOLID, Math.Max(1, Sc(1.5)), outline), brush = CreateSolidBrush(fill);
            IntPtr oldPen = SelectObject(hdc, pen), oldBrush = SelectObject(hdc, brush);
            Polygon(hdc, points, points.Length);
            SelectObject(hdc, oldBrush); SelectObject(hdc, oldPen);
            DeleteObject(brush); DeleteObject(pen);
        }

        /// <summary>A filled circle with an outline — the recording indicator's LED.</summary>
        static void Disc(IntPtr hdc, int x, int y, int d, uint fill, uint outline, int penW) {
            IntPtr pen = CreatePen(PS_SOLID, penW, outline), brush = CreateSolidBrush(fill);
            IntPtr oldPen = SelectObject(hdc, pen), oldBrush = SelectObject(hdc, brush);
            Ellipse(hdc, x, y, x + d, y + d);
            SelectObject(hdc, oldBrush); SelectObject(hdc, oldPen);
            DeleteObject(brush); DeleteObject(pen);
        }

        /// <summary>One line's two halves, right-aligned as a pair; returns where the gap starts.</summary>
        static int LabelValue(IntPtr hdc, string label, string value, int left, int right, int top, int height, uint valueColor) {
            static int W(IntPtr h, IntPtr f, string t) => TextWidth(h, f, t, out _);
            // An empty value draws only the label, without a separator. This is how the in-match
            // status line appears.
            if (value.Length == 0) {
                Outlined(hdc, _fontHudSmall, Rgb(255, 233, 166), label, left, top, right, top + height, DT_RIGHT, thin: true);
                return right - W(hdc, _fontHudSmall, label);
            }
            int valW = W(hdc, _fontHudSmall, value);
            Outlined(hdc, _fontHudSmall, valueColor, value, left, top, right, top + height, DT_RIGHT, thin: true);
            int labelRight = right - valW;
            Outlined(hdc, _fontHudSmall, Rgb(255, 233, 166), label + Sep, left, top, labelRight, top + height, DT_RIGHT, thin: true);
            // With right 300, a value 40 wide and label plus separator 120 wide, the label ends at
            // 260 and 140 is returned.
            return labelRight - W(hdc, _fontHudSmall, label + Sep);
        }

        /// <summary>
        /// HUD painting: keyed background, an optional unlocked panel, the total with its icon,
        /// then five label/value lines in the order RelayoutStyled sized for.
        /// </summary>
        static void PaintStyled(IntPtr hwnd, IntPtr hdc) {
            GetClientRect(hwnd, out var rc);

            // Everything behind the HUD becomes see-through.
            IntPtr clear = CreateSolidBrush(KeyColor);
            FillRect(hdc, ref rc, clear);
            DeleteObject(clear);

            SetBkMode(hdc, TRANSPARENT);
            var v = _view;
            int pad = Sc(8);
            // Values end 12 scaled pixels before the right padding, inside the 14 that the width
            // formula reserves there.
            int right = rc.Right - pad - Sc(12); // the value column, aligned with the rows under it
            uint white = Rgb(255, 255, 255);
            uint gold = Rgb(255, 210, 63);
            uint ink = Rgb(11, 15, 24);

            // A quiet lock button — the same role Apex's is there to play (drag the counter somewhere
            // without it covering the action), minus the game's own red and names.
            if (!_locked) {
                IntPtr pen = CreatePen(PS_SOLID, 1, Rgb(58, 66, 86));
                IntPtr face = CreateSolidBrush(Rgb(28, 34, 48));
                IntPtr oldPen = SelectObject(hdc, pen), oldBrush = SelectObject(hdc, face);
                RoundRect(hdc, 0, 0, rc.Right, rc.Bottom, Sc(12), Sc(12));
                SelectObject(hdc, oldBrush); SelectObject(hdc, oldPen);
                DeleteObject(face); DeleteObject(pen);

                SelectObject(hdc, _fontIcon);
                SetTextColor(hdc, Rgb(200, 200, 208));
                var padlock = _lockRect;
                DrawTextW(hdc, "\uE785" /* Unlock */, -1, ref padlock, DT_CENTER | DT_VCENTER | DT_SINGLELINE | DT_NOPREFIX);
            }

            // Text may extend left no further than the padlock strip.
            int textLeft = _lockRect.Right, top = pad;

            var state = StateRow(v);
            // A status line with a value turns the total and the status value gold. "In a match"
            // with an empty value does not.
            bool live = v.CurrentLive && state.Value.Length > 0;

            // ---- Total: a number, with the counter's icon to its left ----
            int totalW = TextWidth(hdc, _fontHudBig, v.Total, out _);
            Outlined(hdc, _fontHudBig, live ? gold : white, v.Total, textLeft, top, right, top + _hudBigH, DT_RIGHT);
            int iconSize = Sc(34);
            int iconPad = Sc(8);
            // The icon sits left of the right-aligned total, eight scaled pixels away. With right
            // 300 and a total 60 wide at scale 1, iconX = 300 - 60 - 8 - 34 = 198.
            int iconX = right - totalW - iconPad - iconSize;
            int iconY = top + (_hudBigH - iconSize) / 2;
            // The comparison with true covers both a missing handler and one that returned false,
            // and both fall back to the built-in chest.
            if (DrawCounterIcon?.Invoke(hdc, iconX, iconY, iconSize) != true) {
                Chest(hdc, iconX, iconY, iconSize, iconSize, gold, Rgb(224, 165, 38), ink, ink);
            }
            top += _hudBigH + Sc(2);

            int rowH = _hudSmallH;          // measured during Relayout — keeps both passes identical
            int labelRight = LabelValue(hdc, state.Label, state.Value, textLeft, right, top, rowH, live ? gold : white);
            // The 9-pixel dot is placed 12 scaled pixels left of where the label begins and
            // centred on the line.
            if (state.Dot) Disc(hdc, labelRight - Sc(12), top + rowH / 2 - Sc(4), Sc(9), Rgb(255, 59, 48), ink, 1);
            top += rowH + Sc(2);
            // The remaining four lines follow with the same spacing, matching the five rows
            // counted in the HUD height.
            LabelValue(hdc, L.T("Dernière partie", "Last match", "Última partida"), v.Last ?? "—", textLeft, right, top, rowH, white); top += rowH + Sc(2);
            LabelValue(hdc, L.T("Équipe (dernière)", "Team (last)", "Equipo (última)"), v.LastTeamChests ?? "—", textLeft, right, top, rowH, white); top += rowH + Sc(2);
            LabelValue(hdc, L.T("Cette session", "This session", "Esta sesión"), v.Session, textLeft, right, top, rowH, white); top += rowH + Sc(2);
            LabelValue(hdc, L.T("Trésors", "Treasures", "Tesoros"), v.Treasures, textLeft, right, top, rowH, gold);
        }

        // ---------- Win32 / GDI ----------
        static uint Rgb(byte r, byte g, byte b) => (uint)(r | (g << 8) | (b << 16));   // COLORREF is 0x00BBGGRR

        /// <summary>
        /// Predefined system cursor ids and the topmost z-order handle, used as special pointer
        /// values.
        /// </summary>
        static readonly IntPtr IDC_HAND = new IntPtr(32649);
        static readonly IntPtr IDC_SIZEALL = new IntPtr(32646);
        static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

        /// <summary>
        /// Window procedure signature, marshalled into a native function pointer for the class.
        /// </summary>
        delegate IntPtr WndProcDelegate(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Field order and types follow the native WNDCLASSEXW, since the struct is passed by
        /// reference to RegisterClassExW.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WNDCLASSEXW {
            public uint cbSize; public uint style;
            public IntPtr lpfnWndProc;
            public int cbClsExtra, cbWndExtra;
            public IntPtr hInstance, hIcon, hCursor, hbrBackground;
            [MarshalAs(UnmanagedType.LPWStr)] public string? lpszMenuName;
            [MarshalAs(UnmanagedType.LPWStr)] public string lpszClassName;
            public IntPtr hIconSm;
        }
        /// <summary>
        /// Native message layout filled by GetMessageW and passed back to TranslateMessage and
        /// DispatchMessageW.
        /// </summary>
        struct MSG { public IntPtr hwnd; public uint message; public IntPtr wParam, lParam; public uint time; public POINT pt; public uint lPrivate; }
        struct RECT { public int Left, Top, Right, Bottom; }
        struct POINT { public int X, Y; }
        struct PAINTSTRUCT { public IntPtr hdc; public int fErase; public RECT rcPaint; public int fRestore, fIncUpdate; [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] rgbReserved; }
        struct MONITORINFO { public uint cbSize; public RECT rcMonitor, rcWork; public uint dwFlags; }
        struct BITMAPINFOHEADER { public uint biSize; public int biWidth, biHeight; public ushort biPlanes, biBitCount; public uint biCompression, biSizeImage; public int biXPelsPerMeter, biYPelsPerMeter; public uint biClrUsed, biClrImportant; }

        const uint WS_POPUP = 0x80000000;
        const uint WS_EX_TOPMOST = 0x8, WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80, WS_EX_LAYERED = 0x80000;
        const uint WS_EX_NOACTIVATE = 0x08000000;
        const int GWL_EXSTYLE = -20;
        const uint LWA_COLORKEY = 0x1, LWA_ALPHA = 0x2;

        const uint WM_DESTROY = 2, WM_PAINT = 0xF, WM_NCHITTEST = 0x84, WM_NCRBUTTONUP = 0xA5;
        const uint WM_SETCURSOR = 0x20, WM_LBUTTONUP = 0x0202;
        /// <summary>
        /// Private message ids at or above WM_APP (0x8000), each handled by one case in WndProc.
        /// </summary>
        const uint WM_APP_STOP = 0x8005, WM_APP_TOGGLE = 0x8001, WM_APP_RELAYOUT = 0x8002;
        const uint WM_APP_APPEARANCE = 0x8004;
        const uint WM_APP_LOCK = 0x8003;
        const uint WM_EXITSIZEMOVE = 0x0232, WM_TIMER = 0x0113, WM_PRINTCLIENT = 0x0318, WM_HOTKEY = 0x0312;
        const uint MOD_CONTROL = 0x2, MOD_SHIFT = 0x4, MOD_NOREPEAT = 0x4000, VK_O = 0x4F, VK_L = 0x4C;
        const uint SWP_NOMOVE = 0x2, SWP_NOSIZE = 0x1, SWP_NOACTIVATE = 0x10, SWP_FRAMECHANGED = 0x20;
        const int SW_HIDE = 0, SW_SHOWNOACTIVATE = 4, HTCLIENT = 1, HTCAPTION = 2;
        /// <summary>
        /// Ids passed to RegisterHotKey; WM_HOTKEY returns them in wParam.
        /// </summary>
        const int HOTKEY_TOGGLE = 1, HOTKEY_LOCK = 2;

        const uint PW_CLIENTONLY = 1;
        const int DEFAULT_CHARSET = 1, TRANSPARENT = 1, ANTIALIASED_QUALITY = 4, CLEARTYPE_QUALITY = 5;
        const int FW_NORMAL = 400, FW_MEDIUM = 500, FW_SEMIBOLD = 600, FW_BOLD = 700, FW_EXTRABOLD = 800;
        const uint DT_LEFT = 0x0, DT_RIGHT = 0x2, DT_CENTER = 1, DT_VCENTER = 0x4, DT_BOTTOM = 0x8, DT_SINGLELINE = 0x20;
        const uint DT_CALCRECT = 0x400, DT_NOPREFIX = 0x800, DT_NOCLIP = 0x100;
        const uint PS_SOLID = 0, MONITOR_DEFAULTTONEAREST = 2u;

        [DllImport("gdi32.dll")] static extern bool FrameRgn(IntPtr hdc, IntPtr rgn, IntPtr brush, int w, int h);
        [DllImport("gdi32.dll")] static extern int SetBkMode(IntPtr hdc, int mode);
        [DllImport("gdi32.dll")] static extern uint SetTextColor(IntPtr hdc, uint color);
        [DllImport("gdi32.dll")] static extern IntPtr CreatePen(uint style, int width, uint color);
        [DllImport("gdi32.dll")] static extern bool Ellipse(IntPtr hdc, int l, int t, int r, int b);
        [DllImport("gdi32.dll")] static extern bool Polygon(IntPtr hdc, POINT[] points, int count);
        [DllImport("gdi32.dll")] static extern bool Rectangle(IntPtr hdc, int l, int t, int r, int b);
        [DllImport("gdi32.dll")] static extern bool RoundRect(IntPtr hdc, int l, int t, int r, int b, int w, int h);
        [DllImport("gdi32.dll")] static extern bool Chord(IntPtr hdc, int l, int t, int r, int b, int x1, int y1, int x2, int y2);
        [DllImport("user32.dll")] static extern int FrameRect(IntPtr hdc, ref RECT rect, IntPtr brush);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern ushort RegisterClassExW(ref WNDCLASSEXW wc);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern IntPtr CreateWindowExW(uint exStyle, string className, string windowName, uint style, int x, int y, int w, int h, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr DefWindowProcW(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetMessageW(out MSG msg, IntPtr hwnd, uint min, uint max);
        [DllImport("user32.dll")] static extern bool TranslateMessage(ref MSG msg);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr DispatchMessageW(ref MSG msg);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool PostMessageW(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] static extern void PostQuitMessage(int code);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hwnd, int cmd);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll")] static extern bool DestroyWindow(IntPtr hwnd);
        [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")] static extern bool SetLayeredWindowAttributes(IntPtr hwnd, uint key, byte alpha, uint flags);
        [DllImport("user32.dll")] static extern int SetWindowRgn(IntPtr hwnd, IntPtr rgn, bool redraw);
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);
        [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr hwnd, out RECT rect);
        [DllImport("user32.dll")] static extern bool InvalidateRect(IntPtr hwnd, IntPtr rect, bool erase);
        [DllImport("user32.dll")] static extern IntPtr BeginPaint(IntPtr hwnd, out PAINTSTRUCT ps);
        [DllImport("user32.dll")] static extern bool EndPaint(IntPtr hwnd, ref PAINTSTRUCT ps);
        [DllImport("user32.dll")] static extern int FillRect(IntPtr hdc, ref RECT rect, IntPtr brush);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int DrawTextW(IntPtr hdc, string text, int count, ref RECT rect, uint format);
        [DllImport("user32.dll")] static extern nuint SetTimer(IntPtr hwnd, nuint id, uint ms, IntPtr proc);
        [DllImport("user32.dll")] static extern IntPtr LoadCursorW(IntPtr instance, IntPtr name);
        [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr hwnd);
        [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);
        [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
        [DllImport("user32.dll")] static extern IntPtr GetWindowLongPtrW(IntPtr hwnd, int index);
        [DllImport("user32.dll")] static extern IntPtr SetWindowLongPtrW(IntPtr hwnd, int index, IntPtr value);
        [DllImport("user32.dll")] static extern IntPtr SetCursor(IntPtr cursor);
        [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint vk);
        [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr hwnd, int id);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern IntPtr GetModuleHandleW(string? name);
        [DllImport("gdi32.dll")] static extern int GetDeviceCaps(IntPtr hdc, int index);
        const int LOGPIXELSY = 90;

        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr CreateFontW(int height, int width, int escapement, int orientation, int weight,
            uint italic, uint underline, uint strikeOut, uint charSet, uint outPrecision, uint clipPrecision, uint quality, uint pitchAndFamily, string face);
        [DllImport("gdi32.dll")] static extern IntPtr CreateSolidBrush(uint color);
        [DllImport("gdi32.dll")] static extern IntPtr CreateRoundRectRgn(int x1, int y1, int x2, int y2, int w, int h);
        [DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);
        [DllImport("user32.dll")] static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool GetMonitorInfoW(IntPtr monitor, ref MONITORINFO info);

        [DllImport("user32.dll")] static extern bool UpdateWindow(IntPtr hwnd);
        [DllImport("user32.dll")] static extern bool PrintWindow(IntPtr hwnd, IntPtr hdc, uint flags);
        [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleDC(IntPtr hdc);
        [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int w, int h);
        [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr hdc);
        [DllImport("gdi32.dll")] static extern int GetDIBits(IntPtr hdc, IntPtr bmp, uint start, uint lines, byte[] bits, ref BITMAPINFOHEADER bi, uint usage);
        [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr obj);

        /// <summary>
        /// Content shown before any Update call. It is the baseline that Update compares against
        /// and that SetMatchPresence copies from.
        /// </summary>
        static volatile OverlayView _view = new("0", null, OverlayModel.LastMatchCaption, false, null, Array.Empty<OverlayRow>(), "0", "0", null);
    }
}
