using System.Text.Json;

namespace ChestCounter;

/// <summary>Los archivos de la app en su carpeta: datos, configuración, informe, CSV, overlay y registro de errores.</summary>
public sealed class Store
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public Store(string folder)
    {
        Folder = folder;
        Directory.CreateDirectory(folder);
    }

    public string Folder { get; }
    /// <summary>Same name as the older apps' data file, which HistoryImporter reads.</summary>
    public string DataPath => Path.Combine(Folder, "data.json");
    public string ConfigPath => Path.Combine(Folder, "config.json");
    public string ReportPath => Path.Combine(Folder, "informe.html");
    public string CsvPath => Path.Combine(Folder, "partidas.csv");
    public string OverlayPath => Path.Combine(Folder, "overlay.html");
    public string ErrorLogPath => Path.Combine(Folder, "errores.log");

    /// <summary>Null when there is no config yet.</summary>
    public Config? LoadConfig() => Load<Config>(ConfigPath);

    public TrackerData LoadData() => Load<TrackerData>(DataPath) ?? new TrackerData();

    public void SaveConfig(Config config) => Save(ConfigPath, config);

    public void SaveData(TrackerData data) => Save(DataPath, data);

    private static T? Load<T>(string path) where T : class =>
        File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : null;

    /// <summary>Written beside the target, then moved over it, so a failed write leaves the old file whole.</summary>
    private static void Save<T>(string path, T value)
    {
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value, Json));
        File.Move(temp, path, overwrite: true);
    }
}
