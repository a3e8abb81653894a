/*
 * Runs the model download and install once the window has first rendered, and lets the user cancel
 * it or start it again. RunAsync sets the button states, passes the downloader a status-text
 * progress and a percentage progress, and owns a cancellation token source that lives for one
 * attempt only. Success sets Succeeded and closes the window. Failure or an exception shows a
 * message and brings back Retry and Close, and closing the window cancels any attempt still
 * running.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using VoxLocal.Services;
using VoxLocal.UI.Glass;

namespace VoxLocal.UI;

/// <summary>
/// Fenêtre de premier lancement : télécharge et installe le modèle via <see cref="ModelDownloader"/>,
/// avec annulation et reprise.
/// </summary>
public partial class ModelDownloadWindow
{
    private readonly Logger _log;
    private readonly ModelDownloader _downloader;
    /// <summary>
    /// Non-null only while an attempt runs, so the Cancel calls in OnCancelClick and OnClosing do
    /// nothing between attempts.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Re-entry guard: a second RunAsync call made while one is still awaiting returns at once.
    /// </summary>
    private bool _running;

    /// <summary>true seulement si le téléchargement a abouti : le modèle est installé. Quitter par la
    ///          croix laisse false.</summary>
    public bool Succeeded { get; private set; }

    public ModelDownloadWindow(Logger log, ModelDownloader downloader)
    {
        _log = log;
        _downloader = downloader;
        InitializeComponent();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);

        // Fenêtre secondaire transitoire : verre transitoire, teinté par le Scrim.
        if (WindowBackdrop.TryApply(this, WindowBackdrop.Kind.Transient))
        {
            // The scrim brush is set only when the backdrop was actually applied.
            Root.Background = TryFindResource("Glass.Window.Scrim") as System.Windows.Media.Brush;
        }
    }

    protected override async void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        // The first attempt starts by itself once the window content has been rendered.
        await RunAsync();
    }

    private async Task RunAsync()
    {
        if (_running)
        {
            return;
        }
        _running = true;
        _cts = new CancellationTokenSource();

        // Pendant le téléchargement, Réessayer et Fermer sont masqués ; seul Annuler reste visible.
        RetryButton.Visibility = Visibility.Collapsed;
        CloseButton.Visibility = Visibility.Collapsed;
        CancelButton.Visibility = Visibility.Visible;
        CancelButton.IsEnabled = true;

        // Indéterminée tant qu'aucun pourcentage n'est connu.
        Progress.IsIndeterminate = true;

        try
        {
            // Progress<T> objects created here on the UI thread post their callbacks back to it,
            // so these lambdas can set controls even if the downloader reports from another
            // thread.
            ModelInstallResult result = await _downloader.DownloadAndInstallAsync(
                new Progress<string>(text => StatusText.Text = text),
                new Progress<double>(percent =>
                {
                    // A negative value switches the bar back to indeterminate; for example, -1
                    // gives a moving bar and 42.5 gives a determinate bar at 42.5.
                    if (percent < 0)
                    {
                        Progress.IsIndeterminate = true;
                        return;
                    }
                    Progress.IsIndeterminate = false;
                    Progress.Value = percent;
                }),
                _cts.Token);

            // Returning here skips the button reset below, but the finally block still disposes
            // the token source first.
            if (result.Succeeded)
            {
                Succeeded = true;
                Close();
                return;
            }

            // A result that is not a success shows the downloader's own message instead.
            StatusText.Text = result.Message;
        }
        catch (Exception ex)
        {
            _log.Error("Échec inattendu du téléchargement du modèle au premier lancement", ex);
            // Any exception is logged, and the user sees the generic text for
            // ModelInstallIssue.Unknown.
            StatusText.Text = ModelDownloader.Describe(ModelInstallIssue.Unknown);
        }
        finally
        {
            // Clearing _cts and _running before the buttons come back lets Retry start a fresh
            // attempt with a new token source.
            _cts?.Dispose();
            _cts = null;
            _running = false;
        }

        // Échec ou annulation : Réessayer et Fermer reviennent, la barre repart de zéro.
        Progress.IsIndeterminate = false;
        Progress.Value = 0;
        CancelButton.Visibility = Visibility.Collapsed;
        RetryButton.Visibility = Visibility.Visible;
        CloseButton.Visibility = Visibility.Visible;
    }

    private async void OnRetryClick(object sender, RoutedEventArgs e)
    {
        await RunAsync();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        // This only signals the token; the UI reset happens once RunAsync's await completes.
        _cts?.Cancel();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Fermeture en plein téléchargement : on annule le téléchargement en cours.
        _cts?.Cancel();
        base.OnClosing(e);
    }
}
