namespace ChestCounter
{
    /// <summary>
    /// Pinta tramas completas repasando solo los renglones que han cambiado. Borrar y repintar
    /// toda la consola a intervalos parpadea, y la propia llamada de borrado es la que hace el
    /// parpadeo; lo que ha permanecido igual no tiene que repintarse.
    /// </summary>
    public static class Frames
    {
        /// <summary>
        /// Serialises Draw and Invalidate, which share the previous-frame state.
        /// </summary>
        private static readonly object Gate = new();
        private static List<string> _previous = new();
        private static int _width, _height;

        /// <summary>
        /// Setting the width to 0 forces the size branch in the next Draw, so the console is
        /// cleared and every row is repainted.
        /// </summary>
        public static void Invalidate()
        {
            lock (Gate)
            {
                _previous = new List<string>();
                _width = 0;
            }
        }

        public static void Draw(Frame frame)
        {
            if (!ConsoleUi.Interactive) return;
            lock (Gate)
            {
                var width = ConsoleUi.Width;
                var height = ConsoleUi.Height;
                if (width != _width || height != _height)
                {
                    // Solo cambia la composición cuando cambia el tamaño de la ventana.
                    try { Console.Clear(); } catch { }
                    _previous = new List<string>();
                    _width = width;
                    _height = height;
                }

                ConsoleUi.HideCursor();
                ConsoleColor original;
                try { original = Console.ForegroundColor; } catch { original = ConsoleColor.Gray; }

                // The last column is left unused so that a full row does not wrap onto the next
                // line.
                var columns = width - 1;
                // Rows from the previous frame are included so that lines which disappeared get
                // blanked. The cap at height-1 keeps the console from scrolling.
                var rows = Math.Min(height - 1, Math.Max(frame.Lines.Count, _previous.Count));
                var next = new List<string>(rows);
                for (var row = 0; row < rows; row++)
                {
                    var segments = row < frame.Lines.Count ? frame.Lines[row] : Array.Empty<Seg>();
                    // Colours are part of the signature, so a change of colour alone triggers a
                    // repaint. -1 stands for "no background".
                    var signature = string.Join("\u0001", segments.Select(s => $"{(int)s.Fg},{(int)(s.Bg ?? (ConsoleColor)(-1))},{s.Text}"));
                    next.Add(signature);
                    if (row < _previous.Count && _previous[row] == signature) continue;

                    // If the cursor cannot be placed (for example the window shrank), painting
                    // stops. Rows missing from next are repainted on the following Draw.
                    try { Console.SetCursorPosition(0, row); } catch { next.RemoveAt(next.Count - 1); break; }
                    var written = 0;
                    foreach (var seg in segments)
                    {
                        if (written >= columns) break;
                        // For example, with 10 columns and 6 already written, "abcdef" becomes
                        // "abc…", which fills exactly 4 cells.
                        var text = seg.Text.Length > columns - written
                            ? seg.Text.Substring(0, Math.Max(0, columns - written - 1)) + "…"
                            : seg.Text;
                        Console.ForegroundColor = seg.Fg;
                        if (seg.Bg is { } bg) Console.BackgroundColor = bg;
                        ConsoleUi.Out.Write(text);
                        Console.ResetColor();
                        written += text.Length;
                    }
                    // The padding wipes leftovers from a longer line painted there before.
                    ConsoleUi.Out.Write(new string(' ', Math.Max(0, columns - written)));
                }
                _previous = next;
                // Fuera de las coordenadas de pintura, para que el cursor no traicione la composición.
                try { Console.SetCursorPosition(0, Math.Min(rows, height - 1)); } catch { }
                try { Console.ForegroundColor = original; } catch { }
            }
        }
    }
}
