/*
 * Edits the AppSettings object it is given in place, after keeping a snapshot of the original
 * values so that Cancel, or closing the window any other way, can write them back. Choosing a
 * language switches Loc at once, and the dialog relabels itself while it is open. Logo and favicon
 * choices are held in pending fields and previewed through LogoStore; a blank value means the file
 * found next to the executable. OK copies the pending values and the sanitized URL into the
 * settings.
 */
using Microsoft.Win32;
using System.IO;
using System.Windows;

namespace DiskReport;

/// <summary>Settings window: language, header check, custom logo + favicon, URL.</summary>
public partial class SettingsDialog : Window
{
    private readonly AppSettings _settings;
    /// <summary>
    /// This snapshot is taken before any preview edits. BtnCancel_Click writes it back because the
    /// dialog changes _settings directly rather than working on a copy.
    /// </summary>
    private readonly string _origLang, _origLogo, _origFav, _origUrl;
    private readonly bool _origHeader, _origShowLogo;
    private string? _pendingLogo, _pendingFav;   // may be null = use auto-detected

    public SettingsDialog(AppSettings settings)
    {
        _settings = settings;
        _origLang = settings.Lang;
        _origHeader = settings.HeaderCheck;
        _origLogo = settings.LogoPath;
        _origShowLogo = settings.ShowLogo;
        _origFav = settings.FaviconPath;
        _origUrl = settings.LogoUrl;
        _pendingLogo = settings.LogoPath;
        _pendingFav = settings.FaviconPath;

        InitializeComponent();

        // The radio buttons are set before their Checked handlers are attached below, so the
        // initial selection does not call ApplyLang. Any value other than "en", null included,
        // selects the Chinese option.
        RbZh.IsChecked = _settings.Lang != "en";
        RbEn.IsChecked = _settings.Lang == "en";
        ChkHeader.IsChecked = _settings.HeaderCheck;
        ChkUseLogo.IsChecked = _settings.ShowLogo;
        ChkUseLogo.Checked += (_, _) => ApplyLogoEnabledState();
        ChkUseLogo.Unchecked += (_, _) => ApplyLogoEnabledState();

        // Live-apply the UI/dialog language the moment the user picks a language (no OK needed),
        // so they preview it immediately. OK/Cancel still control whether it is PERSISTED.
        RbZh.Checked += (_, _) => ApplyLang("zh-TW");
        RbEn.Checked += (_, _) => ApplyLang("en");
        ApplyLanguage();
        // While open, the dialog follows the previewed language; it stops listening once closed.
        Loc.LanguageChanged += OnLanguageChanged;
        // Loc's event is static, so without this removal it would keep the closed dialog reachable
        // and keep relabelling it.
        Closed += (_, _) => Loc.LanguageChanged -= OnLanguageChanged;
        // Closing without OK or Cancel (title bar, Alt+F4) restores the originals as Cancel does.
        Closing += (_, _) => { if (DialogResult == null) BtnCancel_Click(this, new RoutedEventArgs()); };
        // The checkbox handlers are attached only after IsChecked is set, so this call draws the
        // initial state. With the box on it previews _pendingLogo; with it off it clears the
        // preview but keeps _pendingLogo.
        ApplyLogoEnabledState();
        ShowFavicon(_pendingFav, null);
        TxtLogoUrl.Text = settings.LogoUrl ?? "";
    }

    /// <summary>Switch the dialog's language immediately (unsaved preview).</summary>
    private void ApplyLang(string lang)
    {
        if (Loc.Lang == lang) return;
        _settings.Lang = lang;          // track the previewed language (saved only if user clicks OK)
        // Loc.Lang applies to the whole app. BtnOk_Click reads it back as the language to keep,
        // and BtnCancel_Click resets it to the original.
        Loc.SetLang(lang);
    }

    private void OnLanguageChanged(object? sender, EventArgs e) => ApplyLanguage();

    /// <summary>
    /// Relabels every control from Loc. It runs once from the constructor and again on each
    /// LanguageChanged while the dialog is open.
    /// </summary>
    private void ApplyLanguage()
    {
        Title = Loc.T("settings_title");
        GbLang.Header = Loc.T("settings_lang");
        RbZh.Content = Loc.T("settings_lang_zh");
        RbEn.Content = Loc.T("settings_lang_en");
        GbHeader.Header = Loc.T("settings_header");
        ChkHeader.Content = Loc.T("settings_header");
        TxtHeaderDesc.Text = Loc.T("settings_header_desc");
        GbLogo.Header = Loc.T("settings_logo");
        ChkUseLogo.Content = Loc.T("settings_use_logo");
        LblLogoPath.Text = Loc.T("settings_logo_path");
        BtnLogoPick.Content = Loc.T("settings_logo_pick");
        BtnLogoApply.Content = Loc.T("settings_logo_apply");
        BtnLogoClear.Content = Loc.T("settings_logo_clear");
        TxtLogoHint.Text = Loc.T("settings_logo_hint");
        LblLogoUrl.Text = Loc.T("settings_logo_url");
        TxtLogoUrlHint.Text = Loc.T("settings_logo_url_hint");
        LblFavPath.Text = Loc.T("settings_favicon");
        TxtFavHint.Text = Loc.T("settings_favicon_hint");
        BtnFavPick.Content = Loc.T("settings_logo_pick");
        BtnFavApply.Content = Loc.T("settings_logo_apply");
        BtnFavClear.Content = Loc.T("settings_logo_clear");
        BtnOk.Content = Loc.T("settings_ok");
        BtnCancel.Content = Loc.T("settings_cancel");
        TxtConfigPath.Text = Loc.Fmt("settings_config_path", AppSettings.ConfigPath);
    }

    /// <summary>Toggle the whole logo subsection: checkbox on ⇒ path/url controls enabled; off ⇒ greyed out + preview cleared.</summary>
    private void ApplyLogoEnabledState()
    {
        bool on = ChkUseLogo.IsChecked == true;
        LogoOpts.IsEnabled = on;
        TxtUseLogoHint.Text = Loc.T(on ? "settings_use_logo_hint" : "settings_use_logo_off");
        if (on) ShowLogo(_pendingLogo, null);
        else
        {
            // Turning the logo off clears only the preview. _pendingLogo survives, so switching
            // back restores it, and OK still saves it as LogoPath with ShowLogo set to false.
            ImgLogoPreview.Source = null;
            BdrLogoPreview.Visibility = Visibility.Collapsed;
            TxtLogoErr.Visibility = Visibility.Collapsed;
            TxtLogoStatus.Text = Loc.T("settings_use_logo_off");
        }
    }

    private void BtnLogoPick_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = Loc.T("settings_logo_pick"),
            Filter = "PNG / JPG / GIF / BMP / ICO|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.ico;*.tif;*.tiff|SVG|*.svg|" + Loc.T("all_files") + "|*.*",
            CheckFileExists = true,
        };
        // Starts in the folder of the current pick, or in Pictures when there is none. Any
        // exception while working out the folder is ignored, and the dialog keeps its default
        // location.
        try { dlg.InitialDirectory = !string.IsNullOrEmpty(_pendingLogo) ? Path.GetDirectoryName(_pendingLogo)! : Environment.GetFolderPath(Environment.SpecialFolder.MyPictures); }
        catch { }
        if (dlg.ShowDialog(this) == true) ShowLogo(dlg.FileName);
    }

    private void BtnLogoClear_Click(object sender, RoutedEventArgs e) => ShowLogo(null);

    /// <summary>
    /// The text is trimmed, so a blank or whitespace-only box behaves exactly like Clear.
    /// </summary>
    private void BtnLogoApply_Click(object sender, RoutedEventArgs e) => ShowLogo(TxtLogoPath.Text.Trim());

    /// <summary>Preview a logo path, or the auto-detected one next to the exe when path is null. Clears/SHOWS the error accordingly.</summary>
    private void ShowLogo(string? path, string? err = null)
    {
        // The error and the preview are reset first, so nothing from an earlier pick survives
        // whichever branch follows.
        TxtLogoErr.Visibility = Visibility.Collapsed;
        ImgLogoPreview.Source = null;
        if (string.IsNullOrWhiteSpace(path))
        {
            // Blank means no explicit logo: the pending value becomes null, and the preview shows
            // whatever LogoStore finds next to the executable, if anything.
            _pendingLogo = null;
            TxtLogoPath.Text = "";
            var detected = LogoStore.FindNextToExe(LogoStore.LogoCandidates);
            if (detected != null)
            {
                TxtLogoStatus.Text = Loc.Fmt("settings_logo_auto", Path.GetFileName(detected));
                var d = LogoStore.Decode(detected);
                // A detected file that fails to decode only hides the preview; no error text is
                // shown for it.
                if (d.Image != null) { ImgLogoPreview.Source = d.Image; BdrLogoPreview.Visibility = Visibility.Visible; }
                else BdrLogoPreview.Visibility = Visibility.Collapsed;
            }
            else
            {
                TxtLogoStatus.Text = Loc.T("settings_logo_none");
                BdrLogoPreview.Visibility = Visibility.Collapsed;
            }
            if (err != null) ShowError(err);
            return;
        }
        var result = LogoStore.Decode(path);
        // A file that fails to decode is not accepted. _pendingLogo and the path box keep the
        // previous choice, the status names that previous path (or the rejected one when nothing
        // was pending), and the decode error is displayed.
        if (result.Error != null) { TxtLogoStatus.Text = Loc.Fmt("settings_logo_applied", _pendingLogo ?? path); ShowError(result.Error); return; }
        _pendingLogo = path;
        TxtLogoPath.Text = path;
        // The size suffix appears only when LogoStore reports a width; for example, a 512 by 128
        // image appends "(512×128)".
        TxtLogoStatus.Text = Loc.Fmt("settings_logo_applied", path) + (result.Width > 0 ? $"  ({result.Width}×{result.Height})" : "");
        if (result.Image != null) ImgLogoPreview.Source = result.Image;
        BdrLogoPreview.Visibility = result.Image != null ? Visibility.Visible : Visibility.Collapsed;

        // A vector-only file is still accepted as pending; the message only warns about it.
        if (result.VectorOnly) ShowError(Loc.T("settings_logo_vector"));
        else if (err != null) ShowError(err);
    }

    /// <summary>
    /// TxtLogoErr is the single error line shared by the logo section, the favicon section and the
    /// URL check in BtnOk_Click.
    /// </summary>
    private void ShowError(string msg)
    {
        TxtLogoErr.Text = msg;
        TxtLogoErr.Visibility = Visibility.Visible;
    }

    // ---- Favicon (browser tab icon) ----

    private void BtnFavPick_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = Loc.T("settings_favicon"),
            Filter = "PNG / SVG / ICO / JPG / GIF / BMP|*.png;*.svg;*.ico;*.jpg;*.jpeg;*.gif;*.bmp;*.tif;*.tiff|" + Loc.T("all_files") + "|*.*",
            CheckFileExists = true,
        };
        try
        {
            // Starts in the favicon's folder, else the logo's, else the dialog's default.
            // Exceptions are ignored as in the logo picker.
            if (!string.IsNullOrEmpty(_pendingFav)) dlg.InitialDirectory = Path.GetDirectoryName(_pendingFav)!;
            else if (!string.IsNullOrEmpty(_pendingLogo)) dlg.InitialDirectory = Path.GetDirectoryName(_pendingLogo)!;
        }
        catch { }
        if (dlg.ShowDialog(this) == true) ShowFavicon(dlg.FileName);
    }

    private void BtnFavClear_Click(object sender, RoutedEventArgs e) => ShowFavicon(null);

    private void BtnFavApply_Click(object sender, RoutedEventArgs e) => ShowFavicon(TxtFavPath.Text.Trim());

    /// <summary>Preview a favicon as a square 64 px thumbnail, or the auto-detected one
    /// next to the exe when path is null.</summary>
    private void ShowFavicon(string? path, string? err = null)
    {
        ImgFavPreview.Source = null;
        if (string.IsNullOrWhiteSpace(path))
        {
            _pendingFav = null;
            TxtFavPath.Text = "";
            var detected = LogoStore.FindNextToExe(LogoStore.FaviconCandidates);
            bool shown = false;
            if (detected != null)
            {
                TxtFavStatus.Text = Loc.Fmt("settings_favicon_auto2", Path.GetFileName(detected));
                // LogoStore turns the decoded image into a square 64 px data URI; a null result
                // leaves the preview hidden.
                var uri = LogoStore.SquareFaviconDataUri(LogoStore.Decode(detected), 64);
                if (uri != null)
                {
                    try
                    {
                        var b = new System.Windows.Media.Imaging.BitmapImage();
                        // With OnLoad, the bitmap reads its source during EndInit, so a bad URI or
                        // image fails inside this try. Freeze then makes the finished bitmap
                        // read-only.
                        b.BeginInit(); b.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        b.UriSource = new Uri(uri);
                        b.EndInit(); b.Freeze();
                        ImgFavPreview.Source = b; shown = true;
                    }
                    catch { }
                }
            }
            else TxtFavStatus.Text = Loc.T("settings_favicon_auto");
            BdrFavPreview.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
            return;
        }
        var result = LogoStore.Decode(path);
        // Rejected files are handled as in ShowLogo: the previous favicon stays pending, and the
        // error appears in the shared logo error line.
        if (result.Error != null) { TxtFavStatus.Text = Loc.Fmt("settings_logo_applied", _pendingFav ?? path); ShowError(result.Error); return; }
        _pendingFav = path;
        TxtFavPath.Text = path;
        TxtFavStatus.Text = Loc.Fmt("settings_logo_applied", path) + (result.Width > 0 ? $"  ({result.Width}×{result.Height})" : "");
        var favUri = LogoStore.SquareFaviconDataUri(result, 64);
        bool shownFav = false;
        if (favUri != null)
        {
            try
            {
                var b = new System.Windows.Media.Imaging.BitmapImage();
                b.BeginInit(); b.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                b.UriSource = new Uri(favUri);
                b.EndInit(); b.Freeze();
                ImgFavPreview.Source = b; shownFav = true;
            }
            catch { }
        }
        BdrFavPreview.Visibility = shownFav ? Visibility.Visible : Visibility.Collapsed;
        // The cast avoids integer division: 300×100 gives 3.0 and warns, while 250×100 gives
        // exactly 2.5 and does not.
        if (result.Width > 0 && result.Height > 0 && (double)result.Width / result.Height > 2.5)
            ShowError(Loc.T("settings_favicon_wide"));
        else if (err != null) ShowError(err);
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        // Takes the previewed language from Loc rather than from the radio buttons, because
        // ApplyLang has already switched it.
        _settings.Lang = Loc.Lang;
        _settings.HeaderCheck = ChkHeader.IsChecked == true;
        // Blank pending paths are stored as null, the same value the preview treats as
        // auto-detect.
        _settings.LogoPath = string.IsNullOrWhiteSpace(_pendingLogo) ? null : _pendingLogo;
        _settings.ShowLogo = ChkUseLogo.IsChecked == true;
        _settings.FaviconPath = string.IsNullOrWhiteSpace(_pendingFav) ? null : _pendingFav;
        var rawUrl = TxtLogoUrl.Text.Trim();
        // SanitizeUrl signals rejection by returning null; only that result for non-empty text
        // blocks OK.
        var url = LogoStore.SanitizeUrl(rawUrl);
        // Empty input is never an error. Non-empty input that SanitizeUrl rejects keeps the dialog
        // open; the fields above are already written to _settings, and Cancel or closing the
        // window restores them.
        if (rawUrl.Length > 0 && url == null)
        {
            ShowError(Loc.T("logo_err_url"));
            return;
        }
        _settings.LogoUrl = url;
        // Setting DialogResult closes the dialog. Because it is then non-null, the Closing handler
        // does not run the Cancel restore.
        DialogResult = true;
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        // Every field that OK may already have written, plus the language previewed through
        // ApplyLang, goes back to its snapshot.
        _settings.Lang = _origLang;
        _settings.HeaderCheck = _origHeader;
        _settings.LogoPath = _origLogo;
        _settings.ShowLogo = _origShowLogo;
        _settings.FaviconPath = _origFav;
        _settings.LogoUrl = _origUrl;
        if (Loc.Lang != _origLang) Loc.SetLang(_origLang);
        DialogResult = false;
    }
}
