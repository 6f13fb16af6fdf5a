/*
 * Fills an about window with localized texts and the version, shows the logo only when asked and
 * available, and opens the site link through the shell.
 */
using System.Windows;

namespace DiskReport;

/// <summary>About window: name, version, maker and website; the logo only when showLogo.</summary>
public partial class AboutDialog : Window
{
    public AboutDialog(bool showLogo)
    {
        InitializeComponent();
        Title = Loc.T("about_title");
        TxtName.Text = Loc.T("app_title");
        TxtVersion.Text = Loc.Fmt("about_version", AppInfo.VersionText);
        TxtCompany.Text = Loc.T("about_company");
        RunSite.Text = Loc.T("about_site") + " ";
        RunUrl.Text = AppInfo.SiteUrl;
        BtnClose.Content = Loc.T("about_close");
        // When showLogo is false, or the store has no image, the image is null and the logo box
        // collapses so it takes no space.
        var img = showLogo ? LogoStore.Instance.Image : null;
        ImgLogo.Source = img;
        ImgLogo.Visibility = img != null ? Visibility.Visible : Visibility.Collapsed;
    }

    private void LnkSite_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute lets the system open the address; any failure shows a warning instead of
        // ending the program.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(AppInfo.SiteUrl) { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show(this, Loc.T("about_open_failed") + " " + ex.Message, Loc.T("err_title"), MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
