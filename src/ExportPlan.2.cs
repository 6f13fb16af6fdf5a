namespace DiskReport;

// Settings for one report export.
public sealed class ExportPlan
{
    public bool Single;            // false = combined, true = one HTML per folder/group
    public bool HeaderCheck;
    public int HeaderScope;
    public bool HeaderDeep;

    public string? LogoUri;
    public string? FaviconUri;
    public string? BrandUrl;

    /// <summary>
    /// Starts as an empty string, never null, until a destination is chosen.
    /// </summary>
    public string OutPath = "";
    public int VerifyThreads = 6;  // header-check parallelism
    public bool IncludeCreate = true;  // 「包含檔案建立時間」
}
