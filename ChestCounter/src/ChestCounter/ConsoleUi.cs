/*
 * Draws console screens, text, arrow-key menus, a single-line text prompt and Enter waits, routing
 * all output through Write and WriteLine, which set colors and reset them afterwards. Menu and
 * Input redraw in place by moving the cursor back to a fixed row and padding each line to the
 * window width, so leftovers from the previous frame are overwritten. When input or output is
 * redirected, the prompting methods return their default answer without reading a key. Key reads
 * go through the replaceable ReadKey delegate. Console calls that can fail are wrapped so that
 * failures fall back to defaults.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ChestCounter;

public static class ConsoleUi
{
    /// <summary>
    /// Captured once at type initialization, and every write in this class goes through it.
    /// </summary>
    public static readonly TextWriter Out = Console.Out;
    /// <summary>Tests inject a deterministic key source; production always reads the real console.</summary>
    public static Func<ConsoleKeyInfo> ReadKey { get; set; } = () => Console.ReadKey(intercept: true);

    [DllImport("kernel32.dll")] private static extern nint GetConsoleWindow();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassNameW(nint hwnd, StringBuilder name, int max);

    /// <summary>There is a console, the process owns it and the output is for a person.</summary>
    public static bool Interactive { get; } = !Console.IsInputRedirected && !Console.IsOutputRedirected;

    /// <summary>
    /// Floors the width at 40 columns and falls back to 100 when the size cannot be queried.
    /// </summary>
    public static int Width { get { try { return Math.Max(40, Console.WindowWidth); } catch { return 100; } } }
    /// <summary>
    /// Floors the height at 15 rows and falls back to 30 when the size cannot be queried.
    /// </summary>
    public static int Height { get { try { return Math.Max(15, Console.WindowHeight); } catch { return 30; } } }

    /// <summary>
    /// Only the colors that are supplied get changed, and the reset happens only then, so plain
    /// text keeps the current colors.
    /// </summary>
    private static void Write(string text, ConsoleColor? fg = null, ConsoleColor? bg = null)
    {
        if (fg.HasValue) Console.ForegroundColor = fg.Value;
        if (bg.HasValue) Console.BackgroundColor = bg.Value;
        Out.Write(text);
        if (fg.HasValue || bg.HasValue) Console.ResetColor();
    }

    private static void WriteLine(string text = "", ConsoleColor? fg = null)
    {
        Write(text, fg);
        Out.WriteLine();
    }

    /// <summary>Grows the console window to at least the given size, within what the screen allows.</summary>
    public static void EnsureSize(int columns, int rows)
    {
        if (!Interactive || !OperatingSystem.IsWindows() || !OwnConsoleWindow()) return;
        try
        {
            // Never shrinks and never exceeds the largest window, for example current 80,
            // requested 120 and largest 100 gives 100; the height keeps one row less than the
            // maximum.
            var width = Math.Min(Math.Max(Console.WindowWidth, columns), Console.LargestWindowWidth);
            var height = Math.Min(Math.Max(Console.WindowHeight, rows), Console.LargestWindowHeight - 1);
            if (width == Console.WindowWidth && height == Console.WindowHeight) return;
            // The buffer is enlarged first because the window cannot be larger than its buffer.
            if (Console.BufferWidth < width) Console.BufferWidth = width;
            if (Console.BufferHeight < height) Console.BufferHeight = height;
            Console.SetWindowSize(width, height);
        }
        catch { /* buffer shrunk below the requested size mid-change, next start retries */ }
    }

    /// <summary>A borrowed console (IDE, built-in terminal) has its own geometry. Resizing it makes Windows Terminal replace the tab or close it.</summary>
    private static bool OwnConsoleWindow()
    {
        try
        {
            var window = GetConsoleWindow();
            var name = new StringBuilder(64);
            // True only for a nonzero handle whose class name can be read and matches exactly; any
            // exception counts as false.
            return window != 0 && GetClassNameW(window, name, name.Capacity) > 0 && name.ToString() == "ConsoleWindowClass";
        }
        catch { return false; }
    }

    /// <summary>Clears the screen, prints a title and an optional step indicator.</summary>
    public static void Screen(string title, string? step = null)
    {
        if (Interactive) { try { Console.Clear(); } catch { } }
        Frames.Invalidate();
        WriteLine();
        Write("  " + title, ConsoleColor.Yellow);
        if (step != null) Write("   " + step, ConsoleColor.DarkGray);
        WriteLine();
        // The rule spans Width minus 4 columns, capped at 72, so a 40-column window gets 36
        // dashes.
        WriteLine("  " + new string('─', Math.Min(Width - 4, 72)), ConsoleColor.DarkGray);
        WriteLine();
    }

    public static void SetTitle(string title)
    {
        try { Console.Title = title; } catch { }
    }

    public static void Text(string text, ConsoleColor? color = null)
    {
        foreach (var line in text.Split('\n')) WriteLine("  " + line, color);
    }

    public static void Hint(string text) => Text(text, ConsoleColor.DarkGray);

    public static void Blank() => WriteLine();

    /// <summary>Arrow-key menu. Returns the index or <paramref name="escapeIndex"/> on Esc.</summary>
    public static int Menu(IReadOnlyList<string> options, int selected = 0, string? help = null,
        IReadOnlyList<string>? descriptions = null, int? escapeIndex = null)
    {
        // A non-interactive console cannot report a key, so askers get the preselected answer instead of an exception.
        if (!Interactive) return selected;
        WriteLine();
        // Every frame is repainted from this row, recorded after the blank line.
        var top = Console.CursorTop;
        // Keeps the previous cursor visibility so the finally block can restore it even if a key
        // read throws.
        var cursorVisible = HideCursor();
        var drawn = 0;
        try
        {
            while (true)
            {
                Console.SetCursorPosition(0, top);
                var lines = 0;
                for (var i = 0; i < options.Count; i++)
                {
                    var line = (i == selected ? "  › " : "    ") + options[i];
                    // The selected line is highlighted on yellow, then the rest of the row is
                    // filled with uncolored spaces to erase longer text left by an earlier frame.
                    if (i == selected) { Write(Fit(line), ConsoleColor.Black, ConsoleColor.Yellow); WriteLine(new string(' ', Math.Max(0, Width - Fit(line).Length - 1))); }
                    else WriteLine(Pad(line));
                    lines++;
                }
                WriteLine(Pad());
                lines++;
                // A description appears only when the list covers the selected index and the entry
                // is non-empty, wrapped six columns inside the window.
                if (descriptions != null && selected < descriptions.Count)
                {
                    var description = descriptions[selected];
                    if (description is { Length: > 0 })
                    {
                        foreach (var part in Wrap(description, Width - 6))
                        {
                            WriteLine(Pad("  " + part), ConsoleColor.Gray);
                            lines++;
                        }
                        WriteLine(Pad());
                        lines++;
                    }
                }
                // Written without a newline, so the cursor stays on the help line while waiting
                // for a key.
                Write(Pad("  " + (help ?? Keys.MenuHelp)), ConsoleColor.DarkGray);
                lines++;
                // Shorter pages snap to the top and a narrower window wraps more lines, either leaves frames behind.
                for (var i = lines; i < drawn; i++) { WriteLine(); Write(Pad()); }
                // Remembers this frame's height so the next, possibly shorter frame can blank the
                // surplus rows.
                drawn = lines;

                var key = ReadKey();
                switch (key.Key)
                {
                    // Wraps around: with 3 options, Up from 0 gives (0 - 1 + 3) % 3 = 2.
                    case ConsoleKey.UpArrow: selected = (selected - 1 + options.Count) % options.Count; break;
                    case ConsoleKey.DownArrow: case ConsoleKey.Tab: selected = (selected + 1) % options.Count; break;
                    case ConsoleKey.Home: selected = 0; break;
                    case ConsoleKey.End: selected = options.Count - 1; break;
                    case ConsoleKey.Escape:
                        WriteLine(); WriteLine();
                        // Without an escapeIndex, Esc yields -1.
                        return escapeIndex ?? -1;
                    case ConsoleKey.Enter:
                        WriteLine(); WriteLine();
                        return selected;
                    default:
                        // Digits move the highlight without confirming: '3' selects index 2 when
                        // there are at least 3 options, and options past the ninth are reachable
                        // only with arrows.
                        if (key.KeyChar is >= '1' and <= '9' && key.KeyChar - '1' < options.Count) selected = key.KeyChar - '1';
                        break;
                }
            }
        }
        finally
        {
            RestoreCursor(cursorVisible);
        }
    }

    /// <summary>
    /// "No" is preselected and Esc maps to it, so this returns true only when "yes" is confirmed; a
    /// non-interactive console returns index 0, which is false.
    /// </summary>
    public static bool Confirm(string yes, string no) => Menu([no, yes], 0, escapeIndex: 0) == 1;

    /// <summary>Text prompt. Empty input returns <paramref name="defaultValue"/>.</summary>
    public static string Input(string prompt, string defaultValue = "")
    {
        if (!Interactive) return defaultValue;
        Write("  " + prompt);
        var left = Console.CursorLeft;
        // Editing is anchored just after the prompt, and each redraw returns to this position.
        var top = Console.CursorTop;
        // The buffer starts with the default, so the user edits it rather than retyping it.
        var buffer = new StringBuilder(defaultValue);
        var cursorVisible = true;
        try { cursorVisible = Console.CursorVisible; Console.CursorVisible = true; } catch { }
        try
        {
            while (true)
            {
                var room = Math.Max(10, Width - left - 2);
                // Long input shows only its tail: with room 10 and 15 characters, this shows "…"
                // plus the last 9.
                var shown = buffer.Length <= room ? buffer.ToString() : "…" + buffer.ToString()[^(room - 1)..];
                Console.SetCursorPosition(left, top);
                // Trailing spaces erase characters left over from a longer previous draw.
                Out.Write(shown + new string(' ', Math.Max(0, room - shown.Length)));
                Console.SetCursorPosition(left + shown.Length, top);

                var key = ReadKey();
                switch (key.Key)
                {
                    case ConsoleKey.Enter:
                        WriteLine();
                        // Surrounding whitespace and then double quotes are removed, so a pasted
                        // quoted path becomes bare; anything that ends up empty falls back to the
                        // default.
                        var text = buffer.ToString().Trim().Trim('"');
                        return text.Length == 0 ? defaultValue : text;
                    case ConsoleKey.Escape:
                        WriteLine();
                        // Esc discards any edits and returns the default.
                        return defaultValue;
                    case ConsoleKey.Backspace:
                        if (buffer.Length > 0) buffer.Length--;
                        break;
                    default:
                        // Ctrl+U empties the buffer, and other control characters are ignored.
                        if (key.Modifiers.HasFlag(ConsoleModifiers.Control) && key.Key == ConsoleKey.U) buffer.Clear();
                        else if (!char.IsControl(key.KeyChar)) buffer.Append(key.KeyChar);
                        break;
                }
            }
        }
        finally
        {
            try { Console.CursorVisible = cursorVisible; } catch { }
        }
    }

    public static void WaitEnter(string text)
    {
        if (!Interactive) return;
        WriteLine();
        Write("  " + text, ConsoleColor.Yellow);
        ConsoleKeyInfo key;
        // Every key other than Enter is swallowed.
        do { key = ReadKey(); } while (key.Key != ConsoleKey.Enter);
        WriteLine();
    }

    public static bool HideCursor()
    {
        var visible = true;
        // Returns true when the visibility cannot be read, so restoring afterwards shows the
        // cursor.
        try { visible = Console.CursorVisible; Console.CursorVisible = false; } catch { }
        return visible;
    }

    public static void RestoreCursor(bool visible)
    {
        try { Console.CursorVisible = visible; } catch { }
    }

    public static string Fit(string s)
    {
        var max = Width - 1;
        // Keeps one column free: at Width 40, a 50-character string becomes 38 characters plus
        // "…", which is 39 in total.
        return s.Length <= max ? s : s[..Math.Max(0, max - 1)] + "…";
    }

    // Fits the text and pads it to the end of the line so a menu can refresh in place over its previous frame.
    private static string Pad(string s = "") => (s = Fit(s)) + new string(' ', Math.Max(0, Width - 1 - s.Length));

    public static IEnumerable<string> Wrap(string text, int width)
    {
        // Width is floored at 20, and a single word longer than that stays whole on its own line
        // rather than being split.
        width = Math.Max(20, width);
        foreach (var paragraph in text.Split('\n'))
        {
            var line = new StringBuilder();
            foreach (var word in paragraph.Split(' '))
            {
                // A line is emitted before the word that, with its joining space, would push it
                // past the width; an empty paragraph yields one empty line.
                if (line.Length > 0 && line.Length + 1 + word.Length > width) { yield return line.ToString(); line.Clear(); }
                if (line.Length > 0) line.Append(' ');
                line.Append(word);
            }
            yield return line.ToString();
        }
    }
}
