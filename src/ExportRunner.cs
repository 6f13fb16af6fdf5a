using System.Windows;

namespace DiskReport;

/// <summary>
/// Runs an export plan with a modal progress window + background work, then presents the
/// completion dialog.
/// </summary>
public static class ExportRunner
{
    public static void Run(Window owner, ExportPlan plan, Action? onDone = null)
    {
        var win = new ProgressWindow { Owner = owner };
        var progress = new Progress<ExportProgress>(win.Update);
        List<string>? written = null;
        string? error = null;

        var task = Task.Run(() =>
        {
            // Cancellation is not an error. Written stays null and error stays null, so the result
            // is judged by WasCancelled.
            try { written = ExportService.Run(plan, progress, win.Token); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { error = ex.Message; }
            // This runs on the worker thread, so closing goes through the dispatcher. It runs
            // after success, cancellation and failure alike, which is what ends ShowDialog.
            win.Dispatcher.Invoke(() => win.Close());
        });

        win.ShowDialog();   // worker closes the window when finished; user may press Stop
        // Waiting makes sure written and error are fully assigned before they are read below.
        task.Wait();
        onDone?.Invoke();

        // Error wins over cancellation. An empty written list shows no message at all.
        if (error != null)
            MessageBox.Show(owner, error, Loc.T("err_title"), MessageBoxButton.OK, MessageBoxImage.Error);
        else if (win.WasCancelled && written == null)
            MessageBox.Show(owner, Loc.T("cancelled_msg"), Loc.T("cancelled_title"), MessageBoxButton.OK, MessageBoxImage.Information);
        else if (written is { Count: > 0 })
            MessageBox.Show(owner,
                Loc.T("done_fmt") + "\n" + string.Join("\n", written),
                Loc.T("done_title"), MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
