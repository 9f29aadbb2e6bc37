/*
 * Shows the app's icon in the Windows notification area through Shell_NotifyIcon. A hidden
 * zero-size tool window receives the shell's callbacks. A double-click or select opens the app, a
 * right-click shows an Open/Exit menu, and a TaskbarCreated broadcast re-adds the icon. One
 * NotifyData record is reused for add, modify and delete. Dispose removes the icon, the window and
 * any icon handle it created.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Contador;

public sealed class TrayIcon : IDisposable
{
    /// <summary>
    /// Lies in the WM_APP range (0x8000 and up), so it cannot clash with system messages.
    /// </summary>
    private const int CallbackMessage = 0x8001;
    private readonly HwndSource source;
    private readonly Action open;
    private readonly Action exit;
    private readonly uint taskbarCreated;
    private readonly IntPtr icon;
    /// <summary>
    /// True only for a handle built by LoadCoin; the stock icon from LoadIcon is shared and is not
    /// destroyed.
    /// </summary>
    private readonly bool ownsIcon;
    private bool disposed;
    private NotifyData data;

    public bool IsAvailable { get; private set; }
    public int RegistrationError { get; private set; }
    public TrayIcon(Action open, Action exit)
    {
        this.open = open;
        this.exit = exit;
        source = new HwndSource(new HwndSourceParameters("Contador.Tray")
        {
            WindowStyle = unchecked((int)0x80000000),
            ExtendedWindowStyle = 0x80,
            Width = 0,
            Height = 0
        });
        source.AddHook(WindowMessage);
        taskbarCreated = RegisterWindowMessage("TaskbarCreated");
        icon = LoadCoin();
        ownsIcon = icon != IntPtr.Zero;
        if (icon == IntPtr.Zero) icon = LoadIcon(IntPtr.Zero, 32512);
        // Flags 0x87 is NIF_MESSAGE, NIF_ICON, NIF_TIP and NIF_SHOWTIP; Version 4 makes the shell
        // put the event in lParam's low word, which WindowMessage reads.
        data = new NotifyData
        {
            Size = (uint)Marshal.SizeOf<NotifyData>(),
            Window = source.Handle,
            Id = 1,
            Flags = 0x00000087,
            Callback = CallbackMessage,
            Icon = icon,
            Tip = "Contador " + ChestCounter.AppInfo.VersionText,
            Info = "",
            InfoTitle = "",
            Version = 4
        };
        Add();
    }
    private void Add()
    {
        // NIM_ADD, then NIM_SETVERSION only after a successful add; GetLastWin32Error is
        // meaningful because the import sets SetLastError.
        IsAvailable = ShellNotifyIcon(0, ref data);
        RegistrationError = IsAvailable ? 0 : Marshal.GetLastWin32Error();
        if (IsAvailable) ShellNotifyIcon(4, ref data);
    }
    public void SetBackground(bool background)
    {
        if (disposed) return;
        data.Tip = "Contador " + ChestCounter.AppInfo.VersionText + (background ? " · En segundo plano" : "");
        ShellNotifyIcon(1, ref data);
    }
    private IntPtr WindowMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (disposed) return IntPtr.Zero;
        if (taskbarCreated != 0 && message == taskbarCreated)
        {
            Add();
            // When re-adding fails, open is queued so the main window shows instead.
            if (!IsAvailable) source.Dispatcher.BeginInvoke(open);
        }
        else if (message == CallbackMessage)
        {
            int messageId = (int)(lParam.ToInt64() & 0xffff);
            // 0x0203 is a left double-click and 0x0400/0x0401 are NIN_SELECT/NIN_KEYSELECT; 0x007b
            // and 0x0205 are WM_CONTEXTMENU and a right-button release. Actions are queued so they
            // run after the hook returns.
            if (messageId is 0x0203 or 0x0400 or 0x0401) source.Dispatcher.BeginInvoke(open);
            else if (messageId is 0x007b or 0x0205) source.Dispatcher.BeginInvoke(new Action(ShowMenu));
            handled = true;
        }
        return IntPtr.Zero;
    }
    private void ShowMenu()
    {
        if (disposed) return;
        var menu = CreatePopupMenu();
        if (menu == IntPtr.Zero) return;
        try
        {
            AppendMenu(menu, 0, 1, "Abrir Contador");
            AppendMenu(menu, 0x800, 0, null);
            AppendMenu(menu, 0, 2, "Salir");
            GetCursorPos(out Point point);
            // Bringing the owner to the foreground here, and posting WM_NULL afterwards, is the
            // Win32 requirement for the menu to close when the user clicks elsewhere.
            SetForegroundWindow(source.Handle);
            // With TPM_RETURNCMD the chosen id (1 or 2) is returned, not posted; 0 means
            // dismissed.
            uint choice = TrackPopupMenuEx(menu, 0x00000182, point.X, point.Y, source.Handle, IntPtr.Zero);
            PostMessage(source.Handle, 0, IntPtr.Zero, IntPtr.Zero);
            if (choice == 1) open();
            else if (choice == 2) exit();
        }
        finally { DestroyMenu(menu); }
    }
    /// <summary>
    /// Reads the ICO directory: the count is at byte 4, 16-byte entries start at byte 6, and a
    /// width byte of 0 means 256. The entry closest to 32 px wins. For widths 16, 48 and 256 the
    /// errors are 16, 16 and 224, so 16 is kept because ties don't replace. Any failure returns
    /// zero, and the caller then uses the stock icon.
    /// </summary>
    private static IntPtr LoadCoin()
    {
        var resource = Application.GetResourceStream(new Uri("/Contador;component/Assets/Contador.ico", UriKind.Relative));
        if (resource == null) return IntPtr.Zero;
        using var stream = resource.Stream;
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        byte[] bytes = memory.ToArray();
        if (bytes.Length < 6) return IntPtr.Zero;
        ushort imageCount = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(4, 2));
        int best = -1;
        int bestError = int.MaxValue;
        for (int i = 0; i < imageCount && 6 + (i + 1) * 16 <= bytes.Length; i++)
        {
            int offset = 6 + i * 16;
            int width = bytes[offset] == 0 ? 256 : bytes[offset];
            int error = Math.Abs(width - 32);
            if (error < bestError) { best = offset; bestError = error; }
        }
        if (best < 0) return IntPtr.Zero;
        int size = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(best + 8, 4));
        int imageOffset = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(best + 12, 4));
        if (imageOffset < 0 || size <= 0 || (long)imageOffset + size > bytes.Length) return IntPtr.Zero;
        return CreateIconFromResourceEx(bytes.AsSpan(imageOffset, size).ToArray(), (uint)size, true, 0x00030000, 32, 32, 0);
    }
    public void Dispose()
    {
        if (disposed) return;
        // Set first so the hook and a queued ShowMenu stop acting; NIM_DELETE precedes
        // source.Dispose because it needs the window.
        disposed = true;
        ShellNotifyIcon(2, ref data);
        IsAvailable = false;
        source.Dispose();
        if (ownsIcon) DestroyIcon(icon);
    }
    [DllImport("shell32.dll", EntryPoint = "Shell_NotifyIconW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ShellNotifyIcon(uint message, ref NotifyData data);
    [DllImport("user32.dll", EntryPoint = "RegisterWindowMessage", CharSet = CharSet.Unicode)] private static extern uint RegisterWindowMessage(string name);
    [DllImport("user32.dll", EntryPoint = "CreatePopupMenu")] private static extern IntPtr CreatePopupMenu();
    [DllImport("user32.dll", EntryPoint = "AppendMenuW", CharSet = CharSet.Unicode)] private static extern bool AppendMenu(IntPtr menu, uint flags, nuint id, string? text);
    [DllImport("user32.dll", EntryPoint = "TrackPopupMenuEx")] private static extern uint TrackPopupMenuEx(IntPtr menu, uint flags, int x, int y, IntPtr owner, IntPtr parameters);
    [DllImport("user32.dll", EntryPoint = "DestroyMenu")] private static extern bool DestroyMenu(IntPtr menu);
    [DllImport("user32.dll", EntryPoint = "GetCursorPos")] private static extern bool GetCursorPos(out Point point);
    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")] private static extern bool SetForegroundWindow(IntPtr window);
    [DllImport("user32.dll", EntryPoint = "PostMessageW")] private static extern bool PostMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll", EntryPoint = "CreateIconFromResourceEx")] private static extern IntPtr CreateIconFromResourceEx(byte[] bytes, uint size, bool icon, uint version, int width, int height, uint flags);
    [DllImport("user32.dll", EntryPoint = "LoadIconW")] private static extern IntPtr LoadIcon(IntPtr instance, IntPtr name);
    [DllImport("user32.dll", EntryPoint = "DestroyIcon")] private static extern bool DestroyIcon(IntPtr icon);
    /// <summary>
    /// Mirrors NOTIFYICONDATAW, so the field order and fixed string sizes must stay as they are.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyData
    {
        public uint Size;
        public IntPtr Window;
        public uint Id;
        public uint Flags;
        public uint Callback;
        public IntPtr Icon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Tip;
        public uint State;
        public uint StateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Info;
        public uint Version;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string InfoTitle;
        public uint InfoFlags;
        public Guid Guid;
        public IntPtr BalloonIcon;
    }
    private struct Point { public int X; public int Y; }
}
