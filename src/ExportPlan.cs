/*
 * Mutable options for one export run; the defaults are six verification threads and a visible
 * creation-time column.
 */
using System;

namespace DiskReport;

/// <summary>一次匯出的選項。</summary>
public sealed class ExportPlan
{
    public bool Single;          // false = 總表（Aggregate）
    public bool HeaderCheck;     // 主表「勾選檔符合」欄
    public int HeaderScope;      // 0=清單, 1=資料夾
    public bool HeaderDeep;      // 驗證深度
    public string? LogoUri;
    public string? FaviconUri;
    public string? BrandUrl;     // 品名連結
    public string OutPath = "";
    public int VerifyThreads = 6; // 驗證執行緒數
    public bool IncludeCreate = true; // false = 隱藏「檔案的建立時間」欄
}
