/*
 * Shows the progress of a background job and lets the user stop it. Update and UpdateHeader
 * marshal every change onto the window's dispatcher, so the worker thread can call them. The Stop
 * button cancels the token source: the worker receives it through Token, and WasCancelled reads it
 * back afterwards.
 */
using System.Windows;
using System.Windows.Controls;

namespace DiskReport;

public partial class ProgressWindow : Window
{
    private readonly System.Threading.CancellationTokenSource _cts = new();

    public bool WasCancelled => _cts.IsCancellationRequested;

    public ProgressWindow()
    {
        InitializeComponent();
        ApplyLanguage();
    }

    public void ApplyLanguage()
    {
        Title = Loc.T("progress_title");
        BtnStop.Content = Loc.T("btn_stop");
    }

    public void Update(ExportProgress p)
    {
        Dispatcher.Invoke(() =>
        {
            LblStage.Text = p.Stage == "scan" ? Loc.T("progress_scan") : Loc.T("progress_write");
            if (p.Total > 0)
            {
                Bar.IsIndeterminate = false;
                Bar.Maximum = p.Total;
                Bar.Value = p.Done;
                // Integer division truncates the percentage, so Done 37 of Total 200 gives 3700 /
                // 200 = 18%. The Total > 0 check above keeps this from dividing by zero.
                LblPct.Text = $"{p.Done * 100 / p.Total}%";
            }
            else Bar.IsIndeterminate = true;
            LblCount.Text = Loc.Fmt("progress_count", p.Done, p.Total);
            LblPath.Text = p.CurrentPath;
        });
    }

    public void UpdateHeader(int done, int ok, int bad, int unk, int err, string path)
    {
        Dispatcher.Invoke(() =>
        {
            LblStage.Text = Loc.T("progress_hdr");
            Bar.IsIndeterminate = true;
            LblCount.Text = Loc.Fmt("hdr_count_fmt", done, ok, bad, unk, err);
            LblPath.Text = path;
        });
    }

    public void SetHeaderTitle() => Dispatcher.Invoke(() => Title = Loc.T("hdr_progress_title"));

    private void BtnStop_Click(object sender, RoutedEventArgs e)
    {
        // Once cancelled, the token stays cancelled, so WasCancelled remains true after the window
        // closes. The button is disabled because pressing it again would change nothing.
        _cts.Cancel();
        BtnStop.IsEnabled = false;
    }

    public System.Threading.CancellationToken Token => _cts.Token;
}
