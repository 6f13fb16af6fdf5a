/*
 * User settings, kept as a JSON file beside the program. Load falls back to the defaults when the
 * file is missing or unreadable; Save records a failure in LastSaveError instead of throwing.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DiskReport;

public sealed class AppSettings
{
    public string Lang { get; set; } = "zh-TW";
    public bool HeaderCheck { get; set; }
    public int HeaderScope { get; set; }          // 0 = all, 1 = first level
    public bool HeaderDeep { get; set; }
    public bool HeaderParallel { get; set; }
    public int HeaderThreads { get; set; } = 6;
    public bool IncludeCreate { get; set; } = true;
    public bool ShowLogo { get; set; } = true;
    public string? LogoPath { get; set; }
    public string? FaviconPath { get; set; }
    public string? LogoUrl { get; set; }

    /// <summary>Message of the last failed Save; null after a successful one.</summary>
    [JsonIgnore] public string? LastSaveError { get; private set; }

    public static string ConfigPath => Path.Combine(AppContext.BaseDirectory, "settings.json");

    public static AppSettings Load()
    {
        try { return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(ConfigPath)) ?? new AppSettings(); }
        catch { return new AppSettings(); }
    }

    public void Save()
    {
        LastSaveError = null;
        try { File.WriteAllText(ConfigPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true })); }
        catch (Exception ex) { LastSaveError = ex.Message; }
    }
}
