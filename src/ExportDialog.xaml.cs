using Microsoft.Win32;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace DiskReport;

/// <summary>
/// 匯出設定對話方塊：單一/多份模式、報表存放位置、可選 Header 驗證選項
/// （驗證範圍、深度檢查、並行執行緒）與 IncludeCreate 選項。
/// Ask 回傳 ExportPlan，取消則回傳 null。
/// </summary>
public partial class ExportDialog : Window
{
    private readonly AppSettings _settings;

    private ExportDialog(AppSettings settings)
    {
        _settings = settings;
        InitializeComponent();
        // 還原上次的 Header 驗證選項
        CbHdr.IsChecked = settings.HeaderCheck;
        HdrOpts.Visibility = CbHdr.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        CbHdr.Checked += (_, _) => HdrOpts.Visibility = Visibility.Visible;
        CbHdr.Unchecked += (_, _) => HdrOpts.Visibility = Visibility.Collapsed;
        RbScopeAll.IsChecked = settings.HeaderScope == 0;
        RbScopeTop.IsChecked = settings.HeaderScope == 1;
        CbDeep.IsChecked = settings.HeaderDeep;
        CbParallel.IsChecked = settings.HeaderParallel;
        CbCreate.IsChecked = settings.IncludeCreate;
        // 執行緒下拉：2/4/6/8/16，選不超過上次值的最大者
        CbThreads.ItemsSource = new[] { 2, 4, 6, 8, 16 };
        int want = Math.Clamp(settings.HeaderThreads, 2, 16);
        int pick = 2;
        foreach (int n in (int[])CbThreads.ItemsSource) if (n <= want) pick = n;
        CbThreads.SelectedItem = pick;
        CbThreads.Visibility = CbParallel.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        LblThreads.Visibility = CbParallel.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        TxtParallelHint.Visibility = CbParallel.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        CbParallel.Checked += (_, _) =>
        {
            CbThreads.Visibility = Visibility.Visible;
            LblThreads.Visibility = Visibility.Visible;
            TxtParallelHint.Visibility = Visibility.Visible;
        };
        CbParallel.Unchecked += (_, _) =>
        {
            CbThreads.Visibility = Visibility.Collapsed;
            LblThreads.Visibility = Visibility.Collapsed;
            TxtParallelHint.Visibility = Visibility.Collapsed;
        };
        ApplyLanguage();
    }

    /// <summary>依目前語言設定套用介面文字。</summary>
    private void ApplyLanguage()
    {
        Title = Loc.T("export_title");
        GbMode.Header = Loc.T("export_mode");
        RbSingle.Content = Loc.T("export_single");
        RbMultiple.Content = Loc.T("export_multiple");
        GbLoc.Header = Loc.T("export_location");
        BtnBrowse.Content = Loc.T("export_browse");
        GbHdr.Header = Loc.T("hdr_group");
        CbHdr.Content = Loc.T("hdr_enable");
        TxtWarn.Text = Loc.T("export_header_warn");
        LblScope.Text = Loc.T("hdr_scope_label");
        RbScopeAll.Content = Loc.T("hdr_scope_all");
        RbScopeTop.Content = Loc.T("hdr_scope_top");
        CbDeep.Content = Loc.T("hdr_deep_label");
        CbParallel.Content = Loc.T("hdr_parallel_label");
        CbCreate.Content = Loc.T("export_create_label");
        CbCreate.ToolTip = Loc.T("export_create_hint");
        LblThreads.Text = Loc.T("hdr_threads_label");
        TxtParallelHint.Text = Loc.T("hdr_parallel_hint");
        // 驗證套件資訊（含快取筆數）
        var ss = SignatureStore.Instance;
        TxtSigInfo.Text = Loc.Fmt("hdr_table_info", ss.ExtCount, ss.PatternCount,
            ss.UsingExternal ? "file_signatures.json" : "(內嵌)") +
            (ss.TemplateOutdated ? " " + Loc.T("hdr_table_outdated") : "") +
            "  " + Loc.Fmt("hdr_cached", SignatureStore.Cache.Count);
        BtnContinue.Content = Loc.T("btn_continue");
        BtnBack.Content = Loc.T("btn_back");
    }

    /// <summary>顯示匯出設定對話方塊；取消回傳 null。
    /// 按「繼續」後將驗證範圍、深度、並行與 IncludeCreate 設定寫回並儲存。</summary>
    public static ExportPlan? Ask(Window? owner, AppSettings settings)
    {
        var win = new ExportDialog(settings);
        // 以主視窗為擁有者
        win.Owner = owner;
        if (win.ShowDialog() != true) return null;
        // 「繼續」才代表真的要匯出 → 此時才把匯出偏好寫回設定、也只存一次磁碟。
        settings.HeaderScope = win.RbScopeTop.IsChecked == true ? 1 : 0;
        settings.HeaderDeep = win.CbDeep.IsChecked == true;
        settings.HeaderParallel = win.CbParallel.IsChecked == true;
        settings.HeaderThreads = (win.CbThreads.SelectedItem as int?) ?? 6;
        settings.IncludeCreate = win.CbCreate.IsChecked == true;
        settings.Save();
        // Logo 只在開關啟用時才嵌入
        string? logo = settings.ShowLogo ? LogoStore.Instance.HtmlDataUri : null;
        return new ExportPlan
        {
            Single = win.RbSingle.IsChecked == true,
            OutPath = win.TxtPath.Text.Trim(),
            HeaderCheck = win.CbHdr.IsChecked == true,
            HeaderScope = settings.HeaderScope,
            HeaderDeep = settings.HeaderDeep,
            LogoUri = logo,
            FaviconUri = LogoStore.Instance.FaviconDataUri(),
            BrandUrl = logo != null ? LogoStore.SanitizeUrl(settings.LogoUrl) : null,
            VerifyThreads = settings.HeaderParallel ? settings.HeaderThreads : 1,
            IncludeCreate = settings.IncludeCreate
        };
    }

    /// <summary>瀏覽：單一模式 → 存檔對話方塊（預設檔名含日期時間）；
    /// 多份模式 → 資料夾瀏覽對話方塊選輸出資料夾。</summary>
    private void BtnBrowse_Click(object sender, RoutedEventArgs e)
    {
        bool single = RbSingle.IsChecked == true;
        string cur = TxtPath.Text.Trim();
        if (single)
        {
            var dlg = new SaveFileDialog
            {
                Title = Loc.T("browse_title_save"),
                FileName = string.IsNullOrEmpty(cur) || cur.Contains('\\')
                    ? $"report_{DateTime.Now:yyyyMMdd-HHmmss}.html" : cur,
                DefaultExt = ".html",
                AddExtension = true,
                Filter = "HTML (*.html)|*.html"
            };
            try
            {
                if (!string.IsNullOrEmpty(cur))
                {
                    string? dir = Path.GetDirectoryName(cur);
                    if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                        dlg.InitialDirectory = dir;
                    else if (Directory.Exists(cur)) dlg.InitialDirectory = cur;
                }
            }
            catch { }
            if (dlg.ShowDialog(this) == true) TxtPath.Text = dlg.FileName;
            return;
        }
        // 多份模式：選取輸出資料夾
        using var fd = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = Loc.T("browse_title_folder"),
            UseDescriptionForTitle = true,
            AutoUpgradeEnabled = true,
            ShowNewFolderButton = true
        };
        try
        {
            if (!string.IsNullOrEmpty(cur) && Directory.Exists(Path.GetDirectoryName(cur) ?? cur))
                fd.SelectedPath = Directory.Exists(cur) ? cur : Path.GetDirectoryName(cur) ?? "";
        }
        catch { }
        if (fd.ShowDialog() == System.Windows.Forms.DialogResult.OK) TxtPath.Text = fd.SelectedPath;
    }

    private void BtnContinue_Click(object sender, RoutedEventArgs e)
    {
        // 驗證位置並建立資料夾：單一模式 → 建立檔案所在資料夾
        // （只有檔名時轉為絕對路徑、必要時補 .html）；多份模式 → 建立輸出資料夾。
        string p = TxtPath.Text.Trim();
        if (string.IsNullOrEmpty(p)) { MessageBox.Show(Loc.T("export_err_location"), Loc.T("export_title"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        try
        {
            if (RbSingle.IsChecked == true)
            {
                string? dir = Path.GetDirectoryName(p);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                else p = Path.GetFullPath(p);  // 只有檔名時視為工作目錄下的檔案
                if (!p.EndsWith(".html", StringComparison.OrdinalIgnoreCase)) p += ".html";  // 確保副檔名為 .html
                TxtPath.Text = p;
            }
            else Directory.CreateDirectory(p);    // 多份：輸出資料夾不存在就建立
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, Loc.T("err_title"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        DialogResult = true;
    }
}
