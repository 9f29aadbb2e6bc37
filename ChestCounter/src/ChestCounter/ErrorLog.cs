using System.Text;

namespace ChestCounter
{
    /// <summary>
    /// Registro de errores para el usuario corriente, sin la consola visible.
    /// </summary>
    public static class ErrorLog
    {
        /// <summary>
        /// While this is null, Write does nothing.
        /// </summary>
        public static string? FilePath { get; set; }

        public static void Write(string what, object error)
        {
            if (FilePath == null) return;
            try
            {
                var builder = new StringBuilder();
                builder.AppendLine($"==== {DateTime.Now:yyyy-MM-dd HH:mm:ss} · ChestCounter {AppInfo.VersionText} · {Environment.OSVersion.VersionString}");
                builder.AppendLine(what);
                builder.AppendLine(error.ToString());
                builder.AppendLine();
                // The text is anonymised before it reaches disk. It is written as UTF-8 without a
                // byte-order mark.
                File.AppendAllText(FilePath, Anonymize(builder.ToString()), new UTF8Encoding(false));

                // El registro rota para que no crezca sin fin en los equipos que pasen meses corriendo.
                var size = new FileInfo(FilePath).Length;
                // Once the file passes 1,000,000 bytes, only its last 500,000 characters are kept,
                // so the cut can fall in the middle of an entry.
                if (size > 1000000)
                {
                    var content = File.ReadAllText(FilePath);
                    File.WriteAllText(FilePath, content.Substring(content.Length - 500000), new UTF8Encoding(false));
                }
            }
            catch
            {
                // Escribir el registro nunca debe tumbar la operación que ha fallado.
            }
        }

        /// <summary>Los diagnósticos no deben exponer la identidad del equipo ni del usuario.</summary>
        private static string Anonymize(string text)
        {
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The profile path goes first because it usually contains the user name; replacing the
            // name first would break the path match. Paths of 3 characters or fewer, such as
            // "C:\", are left alone.
            if (profile.Length > 3) text = text.Replace(profile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
            var user = Environment.UserName;
            // Names shorter than 3 characters are kept so that ordinary text is not mangled.
            if (user.Length >= 3) text = text.Replace(user, "<user>", StringComparison.OrdinalIgnoreCase);
            return text;
        }
    }
}
