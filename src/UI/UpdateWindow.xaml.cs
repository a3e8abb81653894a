/*
 * Dialog that offers an update, downloads it with a progress bar, then hands control back to the
 * host to restart. Only one download runs at a time, guarded by _running. While a download runs,
 * both the Later button and closing the window become a cancellation request. The window then
 * closes only when the download reports Canceled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using VoxLocal.Resources;
using VoxLocal.Services;
using VoxLocal.UI.Glass;

namespace VoxLocal.UI;

public partial class UpdateWindow : Window
{
    private readonly UpdateService _updates;
    private readonly Action _restartRequested;
    private CancellationTokenSource? _cts;
    private bool _running;
    /// <summary>
    /// Set when a cancellation comes from Later or from closing, so a Canceled outcome closes the
    /// window instead of offering a retry.
    /// </summary>
    private bool _closeAfterCancel;

    public UpdateWindow(UpdateService updates, string version, Action restartRequested)
    {
        _updates = updates;
        _restartRequested = restartRequested;
        InitializeComponent();
        VersionText.Text = Loc.F("Update_VersionDisponible_Format", version);
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The backdrop needs the native window handle, which exists from this point on; the scrim
        // brush replaces the root background only when the backdrop was applied.
        if (WindowBackdrop.TryApply(this, WindowBackdrop.Kind.Transient))
            Root.Background = TryFindResource("Glass.Window.Scrim") as System.Windows.Media.Brush;
    }

    private async void OnUpdateClick(object sender, RoutedEventArgs e)
        => await RunAsync();

    private async Task RunAsync()
    {
        if (_running)
            return;

        _running = true;
        // Cleared on each run so that an earlier close request cannot close the window after a
        // retry.
        _closeAfterCancel = false;
        _cts = new CancellationTokenSource();
        Progress.Visibility = Visibility.Visible;
        Progress.IsIndeterminate = false;
        Progress.Value = 0;
        StatusText.Visibility = Visibility.Visible;
        StatusText.Text = Loc.F("Update_Telechargement_Format", 0);
        LaterButton.Content = Loc.T("Update_Annuler_Bouton");
        UpdateButton.IsEnabled = false;

        try
        {
            // Created on the UI thread, so progress reports are posted back to it and may touch
            // the controls; each value is clamped to 0–100.
            var progress = new Progress<int>(value =>
            {
                var percentage = Math.Clamp(value, 0, 100);
                Progress.Value = percentage;
                StatusText.Text = Loc.F("Update_Telechargement_Format", percentage);
            });

            var outcome = await _updates.DownloadAvailableAsync(progress, _cts.Token);
            switch (outcome)
            {
                case UpdateDownloadOutcome.Ready:
                    Progress.Value = 100;
                    StatusText.Text = Loc.T("Update_Redemarrage");
                    // Cleared before the restart callback so that a close triggered by the
                    // callback is not vetoed by OnClosing.
                    _running = false;
                    _restartRequested();
                    break;
                case UpdateDownloadOutcome.Canceled when _closeAfterCancel:
                    _running = false;
                    Close();
                    break;
                case UpdateDownloadOutcome.Canceled:
                    ResetForRetry(Loc.T("Update_Annulee"));
                    break;
                case UpdateDownloadOutcome.Failed:
                    ResetForRetry(Loc.T("Update_Echec"));
                    break;
                default:
                    ResetForRetry(Loc.T("Update_Indisponible"));
                    break;
            }
        }
        finally
        {
            _cts.Dispose();
            _cts = null;
            _running = false;
        }
    }

    private void ResetForRetry(string message)
    {
        Progress.Value = 0;
        StatusText.Text = message;
        LaterButton.Content = Loc.T("Update_PlusTard_Bouton");
        UpdateButton.Content = Loc.T("Update_Reessayer_Bouton");
        UpdateButton.IsEnabled = true;
    }

    private void OnLaterClick(object sender, RoutedEventArgs e)
    {
        if (!_running)
        {
            Close();
            return;
        }

        _closeAfterCancel = true;
        LaterButton.IsEnabled = false;
        _cts?.Cancel();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (_running)
        {
            // Vetoes this close and requests cancellation; the window is closed later from
            // RunAsync once the download returns Canceled.
            e.Cancel = true;
            _closeAfterCancel = true;
            LaterButton.IsEnabled = false;
            _cts?.Cancel();
        }

        base.OnClosing(e);
    }
}
