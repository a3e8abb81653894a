/*
 * Keeps note popup windows in order of appearance and stacks them upward from the bottom-right of
 * the work area. Show first closes old bubbles to respect the cap from settings. It then creates
 * the window, wires its layout, activity and close events, and clears the newest state on every
 * earlier bubble before adding the new one and restacking. When a bubble closes, its handler
 * removes it, restacks the rest and makes the last remaining one the newest. Activity labels from
 * bubbles are forwarded through ActivityChanged, and null is sent on each close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using VoxLocal.Core;
using VoxLocal.Models;
using VoxLocal.Services;

namespace VoxLocal.UI;

/// <summary>
/// Orchestre les bulles de note : crée chacune après une dictée, les empile depuis le coin
/// bas-droit, les replace au fur et à mesure des ouvertures/fermetures, maintient le plafond.
/// </summary>
public sealed class NoteBubbleManager
{
    /// <summary>
    /// Distances in WPF device-independent units: the inset from the work-area edges and the
    /// vertical space between stacked bubbles.
    /// </summary>
    private const double ScreenMargin = 16;
    private const double BubbleGap = 16;

    private readonly Logger _log;
    private readonly SettingsService _settings;
    private readonly TextInjector _injector;
    /// <summary>
    /// Optional services; each is passed unchanged to every NoteBubbleWindow, null included.
    /// </summary>
    private readonly DictationBroker? _broker;
    private readonly AiRewriteService? _ai;
    private readonly ActionService? _actions;
    private readonly AiPowerController? _power;
    private readonly FavoritesService? _favorites;

    /// <summary>
    /// Relaie l'activité signalée par les bulles ; null quand une bulle se ferme.
    /// </summary>
    public event Action<string?>? ActivityChanged;

    // Ordre d'apparition : la plus ancienne d'abord, la plus récente en dernier.
    private readonly List<NoteBubbleWindow> _bubbles = new();

    public NoteBubbleManager(
        Logger log,
        SettingsService settings,
        TextInjector injector,
        DictationBroker? broker = null,
        AiRewriteService? ai = null,
        ActionService? actions = null,
        AiPowerController? power = null,
        FavoritesService? favorites = null)
    {
        _log = log;
        _settings = settings;
        _injector = injector;
        _broker = broker;
        _ai = ai;
        _actions = actions;
        _power = power;
        _favorites = favorites;
    }

    /// <summary>
    /// Affiche une bulle de note avec le texte donné (jamais de transcription vide).
    /// Retourne false si l'affichage a échoué.
    /// </summary>
    /// <param name="brand">Propagée telle quelle à la bulle.</param>
    public bool Show(
        string text,
        double audioSeconds = 0,
        string? aiBanner = null,
        ProviderBrand? brand = null)
    {
        // Whitespace-only or empty text returns before the cap is applied or any window is
        // created.
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        try
        {
            // The cap runs before creation so that, once the new bubble is added, the count
            // returns to the limit unless every bubble is busy.
            EnforceCap();

            var bubble = new NoteBubbleWindow(
                _log,
                _settings,
                _injector,
                _broker,
                _ai,
                _actions,
                text,
                audioSeconds,
                aiBanner,
                _power,
                _favorites,
                brand);
            // Any layout change in one bubble restacks them all.
            bubble.LayoutChanged += _ => Layout();
            // L'activité de la bulle est relayée ; à sa fermeture, elle retombe à null.
            bubble.ActivityChanged += label => ActivityChanged?.Invoke(label);
            // Runs for every close path: the user, EnforceCap or CloseAll. When EnforceCap has
            // already removed the bubble, the Remove call here finds nothing.
            bubble.Closed += (_, _) =>
            {
                ActivityChanged?.Invoke(null);
                _bubbles.Remove(bubble);
                Layout();
                if (_bubbles.Count > 0)
                {
                    MakeNewest(_bubbles[^1]);
                }
            };

            // The bubble is shown and measured before Layout runs, so ActualHeight is set when
            // Layout reads it.
            bubble.Show();
            bubble.UpdateLayout();

            // Les bulles déjà affichées cessent d'être la plus récente.
            foreach (NoteBubbleWindow existing in _bubbles)
            {
                existing.IsNewest = false;
                existing.SetLiving(false);
            }

            // It is added only after the loop, so the demotion above never reaches the new bubble.
            _bubbles.Add(bubble);
            Layout();
            bubble.FadeIn();

            _log.Info($"Bulle de note affichée ({text.Length} caractères, {_bubbles.Count} à l'écran).");
            return true;
        }
        catch (Exception ex)
        {
            _log.Error("Affichage d'une bulle de note impossible", ex);
            return false;
        }
    }

    // Rend à la bulle donnée le statut de plus récente.
    private static void MakeNewest(NoteBubbleWindow bubble)
    {
        bubble.IsNewest = true;
        bubble.SetLiving(true);
    }

    /// <summary>Ferme toutes les bulles.</summary>
    public void CloseAll()
    {
        // A copy is needed because each Close fires Closed, whose handler removes the bubble from
        // _bubbles while the loop is running.
        foreach (NoteBubbleWindow bubble in _bubbles.ToArray())
        {
            // A failing close is ignored so the remaining bubbles still get closed.
            try { bubble.Close(); } catch { }
        }
        _bubbles.Clear();
    }

    /// <summary>Ferme les plus anciennes bulles jusqu'à laisser de la place à la nouvelle dictée.</summary>
    private void EnforceCap()
    {
        // The loop uses >= to leave room for one more bubble; with a cap of 3 and 3 open, one is
        // closed and the new bubble brings the count back to 3.
        int max = SettingsBounds.ClampMaxVisible(_settings.Current.Bubble.MaxVisible);
        while (_bubbles.Count >= max)
        {
            // La plus ancienne ni détachée ni occupée, à défaut la plus ancienne non occupée.
            NoteBubbleWindow? victim =
                _bubbles.FirstOrDefault(b => !b.IsDetached && !b.IsBusy)
                ?? _bubbles.FirstOrDefault(b => !b.IsBusy);
            if (victim is null)
            {
                // Toutes occupées : on tolère le dépassement plutôt que d'en fermer une en cours de travail.
                _log.Info($"Plafond de {max} bulles atteint, mais toutes sont occupées — " +
                    "dépassement toléré le temps qu'elles se terminent.");
                break;
            }

            _log.Info($"Plafond de {max} bulles atteint — fermeture de la plus ancienne " +
                "(texte conservé dans l'historique).");
            // The bubble is removed before Close so the loop count drops. Its Closed handler still
            // runs and promotes the last remaining bubble, which Show then demotes again.
            _bubbles.Remove(victim);
            victim.Close();
        }
    }

    /// <summary>
    /// Empile les bulles depuis le coin bas-droit de la zone de travail : la plus récente en bas,
    /// les plus anciennes au-dessus. Les bulles détachées sont ignorées.
    /// </summary>
    private void Layout()
    {
        // WorkArea excludes the taskbar; the first floor sits ScreenMargin above its bottom.
        var work = SystemParameters.WorkArea;
        double floor = work.Bottom - ScreenMargin;

        // Parcours du plus récent au plus ancien.
        for (int i = _bubbles.Count - 1; i >= 0; i--)
        {
            var bubble = _bubbles[i];
            if (bubble.IsDetached)
            {
                continue;
            }

            // Hauteur mesurée si disponible, sinon Height.
            double height = bubble.ActualHeight > 0 ? bubble.ActualHeight : bubble.Height;
            if (double.IsNaN(height) || height <= 0)
            {
                height = 128;
            }

            // Example: with floor 1024 and height 200, tailGap is 144, targetTailY is 880, Top is
            // 852 and the next floor is 864. Heights of 56 or less give a tailGap of 0.
            double tailGap = Math.Max(0, height - 56);
            double targetTailY = floor - tailGap;

            bubble.Top = targetTailY - 28;

            // Example: with work.Right at 1920 and Width at 300, Left is 1920 - 16 + 28 - 300 =
            // 1632.
            bubble.Left = work.Right - ScreenMargin + 28 - bubble.Width;

            floor = targetTailY - BubbleGap;
        }
    }
}
