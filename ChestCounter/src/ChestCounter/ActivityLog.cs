using System.Text;

namespace ChestCounter
{
    /// <summary>
    /// Diario de la actividad en segundo plano. No se escribe, se muestra en la ventana.
    /// Guarda los colores con los que se registró cada línea, que es lo que da sentido a las
    /// capturas; al perderlos queda un murmullo sin control.
    /// </summary>
    public sealed class ActivityLog : TextWriter
    {
        private readonly object _gate = new();
        // Tramos de color de cada línea del diario, no líneas de texto.
        private readonly List<Seg[]> _lines = new();
        private readonly List<Seg> _current = new();
        /// <summary>
        /// Only the last 300 finished lines are kept; older ones are dropped.
        /// </summary>
        private const int Max = 300;

        public event Action? Changed;

        public override Encoding Encoding => Encoding.UTF8;

        /// <summary>
        /// Routing single characters through the string overload keeps all line splitting in one
        /// place.
        /// </summary>
        public override void Write(char value) => Write(value.ToString());

        public override void Write(string? value)
        {
            if (string.IsNullOrEmpty(value)) return;
            ConsoleColor color;
            // Each segment takes the console colour current at the time of writing, so callers
            // colour log text by setting Console.ForegroundColor before they write.
            try { color = Console.ForegroundColor; } catch { color = ConsoleColor.Gray; }

            lock (_gate)
            {
                var start = 0;
                for (var i = 0; i < value.Length; i++)
                {
                    // A "\r" throws away the pending line, the same way the progress bar redraws
                    // itself in place.
                    if (value[i] is not ('\n' or '\r')) continue;
                    if (i > start) _current.Add(new Seg(value.Substring(start, i - start), color, null));
                    if (value[i] == '\n') Commit();
                    else _current.Clear(); // La barra de progreso es transitoria.
                    start = i + 1;
                }
                if (start < value.Length) _current.Add(new Seg(value.Substring(start), color, null));
            }
            // Raised after the lock is released, so handlers never run while the lock is held.
            Changed?.Invoke();
        }

        public override void WriteLine(string? value) => Write(value + "\n");
        public override void WriteLine() => Write("\n");

        /// <summary>
        /// Callers must hold _gate.
        /// </summary>
        private void Commit()
        {
            _lines.Add(_current.ToArray());
            _current.Clear();
            if (_lines.Count > Max) _lines.RemoveRange(0, _lines.Count - Max);
        }

        /// <summary>
        /// Returns copies. The unfinished line is included only if it has visible text. A count of
        /// 0 gives an empty list.
        /// </summary>
        public List<Seg[]> Last(int count)
        {
            lock (_gate)
            {
                var all = new List<Seg[]>(_lines);
                if (_current.Any(s => s.Text.Trim().Length > 0)) all.Add(_current.ToArray());
                // Las líneas que han quedado en blanco (una barra de progreso borrada) estorban.
                all = all.Where(l => l.Any(s => s.Text.Trim().Length > 0)).ToList();
                return all.Skip(Math.Max(0, all.Count - count)).ToList();
            }
        }
    }

    /// <summary>Barra de progreso para el análisis del historial.</summary>
    public sealed class ProgressBar
    {
        private readonly string _label;
        private readonly int _total;
        private int _lastLength;

        public ProgressBar(string label, int total)
        {
            _label = label;
            // Clamped to at least 1 so the division below never divides by zero. A total of 0
            // displays as "0 / 1".
            _total = Math.Max(1, total);
        }

        public void Update(int done, string? detail = null)
        {
            const int width = 28;
            // For example, 5 of 10 gives 14 of 28 cells. The clamp keeps an overrun from
            // overflowing the bar, while the counter still shows the raw value.
            var filled = (int)Math.Round(width * Math.Clamp(done, 0, _total) / (double)_total);
            var bar = new string('█', filled) + new string('░', width - filled);
            var counter = $"{done} / {_total}";
            if (!ConsoleUi.Interactive) return;
            int window;
            try { window = Console.WindowWidth; } catch { window = 80; }
            var line = $"  {_label}  {bar}  {counter}";
            if (!string.IsNullOrEmpty(detail))
            {
                // The detail appears only when more than 8 cells remain. A long detail keeps its
                // end behind a leading "…".
                var room = window - line.Length - 4;
                if (room > 8) line += "  " + (detail.Length <= room ? detail : "…" + detail.Substring(detail.Length - (room - 1)));
            }
            Console.Write("\r");
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.Write("  " + _label + "  ");
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.Write(bar);
            Console.ForegroundColor = ConsoleColor.Gray;
            // Skips "  label  " and the bar, which were already written in colour above. It must
            // match the layout of line.
            Console.Write(line.Substring(4 + _label.Length + bar.Length));
            Console.ResetColor();
            // Blanks the tail of a longer previous line, because "\r" does not erase it.
            if (line.Length < _lastLength) Console.Write(new string(' ', _lastLength - line.Length));
            _lastLength = line.Length;
        }

        public void Clear()
        {
            if (!ConsoleUi.Interactive || _lastLength == 0) return;
            Console.Write("\r" + new string(' ', _lastLength) + "\r");
            _lastLength = 0;
        }
    }
}
