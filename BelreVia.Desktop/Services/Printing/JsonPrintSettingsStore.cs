using System.IO;
using System.Text.Json;

namespace BelreVia.Desktop.Services.Printing;

/// <summary>
/// Keeps PrintSettings as a JSON file under the user's local application data folder; defaults
/// are returned while the file does not exist.
/// </summary>
public class JsonPrintSettingsStore : IPrintSettingsStore
{
    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BelreVia",
        "print-settings.json");

    public PrintSettings Load()
    {
        if (!File.Exists(_path))
            return new PrintSettings();

        return JsonSerializer.Deserialize<PrintSettings>(File.ReadAllText(_path)) ?? new PrintSettings();
    }

    public void Save(PrintSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
    }
}
