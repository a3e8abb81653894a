/*
 * Changes the power level for interface surfaces, shortcuts and the wheel. Each change writes the
 * new pair into the in-memory settings at once and defers the disk save. The level is never
 * cached: Level and Current read the settings through AiPower each time. TryStep applies a pair,
 * invalidates the rewrite client, raises LevelChanged and restarts a DispatcherTimer. When that
 * timer ticks, or a caller invokes Flush, the settings are saved once and logged, then Saved or
 * SaveFailed is raised.
 */
using System.Windows.Threading;
using VoxLocal.Models;

namespace VoxLocal.Services;

/// <summary>
/// Contrôleur commun de la puissance IA : cran courant, crans relatifs,
/// sauvegarde regroupée, notifications. Le seul passage de la puissance
/// entre l'interface et les raccourcis.
///
/// <para>
/// Les notifications <see cref="LevelChanged"/> / <see cref="Saved"/> /
/// <see cref="SaveFailed"/> sont levées directement. La temporisation des
/// sauvegardes est un <see cref="DispatcherTimer"/>.
/// </para>
/// </summary>
public sealed class AiPowerController
{
    /// <summary>
    /// Regroupement des sauvegardes : une rafale de changements n'écrit
    /// qu'une fois sur disque. L'état courant reste immédiat.
    /// </summary>
    const int SaveDebounceMs = 600;

    readonly Logger _log;
    readonly SettingsService _settings;
    readonly AiRewriteService _ai;
    readonly DispatcherTimer _saveTimer;

    /// <summary>
    /// Origine du changement en attente : le journal de la sauvegarde
    /// différée nomme celle du dernier changement de la rafale.
    /// </summary>
    string _origine = "inconnue";

    public AiPowerController(Logger log, SettingsService settings, AiRewriteService ai)
    {
        _log = log;
        _settings = settings;
        _ai = ai;
        // A DispatcherTimer ticks on the dispatcher thread that created it, so the deferred save
        // and its events run there; the timer stays stopped until the first change.
        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(SaveDebounceMs) };
        _saveTimer.Tick += (_, _) => Flush();
    }

    /// <summary>
    /// Commande de puissance disponible pour le fournisseur IA actif.
    /// </summary>
    public bool IsAvailable
    {
        get
        {
            IAiProvider? provider = _ai.CurrentProvider;
            // The property pattern is false for a null provider, so the command is unavailable
            // both when no provider is selected and when the provider lacks the power scale.
            return provider is { IsAvailable: true, Capabilities.SupportsPowerScale: true };
        }
    }

    /// <summary>
    /// Vrai si la molette globale de puissance s'applique au fournisseur
    /// <paramref name="prestataire"/>.
    /// </summary>
    public static bool WheelApplies(Settings settings, IAiProvider? prestataire)
        => settings.Ai.PowerWheelGlobal
        && prestataire is { IsAvailable: true, Capabilities.SupportsPowerScale: true };

    /// <summary>Le cran courant, d'après le régime actif.</summary>
    public int Level => AiPower.CurrentLevel(_settings.Current.Ai);

    /// <summary>Le cran courant, d'après le régime actif et son échelle.</summary>
    public AiRung Current => AiPower.RungFor(_settings.Current.Ai, Level);

    /// <summary>
    /// Le cran a changé : les surfaces ouvertes régénèrent leur menu.
    /// </summary>
    public event Action<AiRung>? LevelChanged;

    /// <summary>Les réglages ont été sauvegardés.</summary>
    public event Action? Saved;

    /// <summary>
    /// La sauvegarde a échoué : le cran et les réglages en mémoire restent
    /// appliqués.
    /// </summary>
    public event Action<PersistResult>? SaveFailed;

    /// <summary>
    /// Passe au couple du cran <paramref name="notches"/> crans plus haut
    /// (négatif : plus bas), borné aux cinq crans. <paramref name="origine"/>
    /// est l'auteur du changement, nommé dans le journal :
    /// « interface », « raccourci », « molette »…
    /// </summary>
    /// <remarks>
    /// Un cran déjà atteint ne fait rien : le clic ne quitte jamais l'échelle.
    /// </remarks>
    public bool TryStep(int notches, string origine, out AiRung rung)
    {
        // The target is relative to the level read from settings. At a bound Step returns the same
        // level, and ApplyFor then returns false only if the stored pair already equals that
        // rung's pair, so a zero step can snap a free model that scores near level 3 to rung 3's
        // exact pair.
        int cran = AiPower.Step(Level, notches);
        // The rung is resolved before applying, so the out value is set even when the method
        // returns false.
        rung = AiPower.RungFor(_settings.Current.Ai, cran);
        // When nothing changed there is no client invalidation, no event and no restart of the
        // save timer.
        if (!AiPower.ApplyFor(_settings.Current.Ai, cran))
            return false;

        // Each change overwrites the origin, so only the last origin of a burst reaches the log.
        _origine = origine;
        _ai.InvalidateClient();
        LevelChanged?.Invoke(rung);

        // Sauvegarde regroupée : chaque changement relance la temporisation.
        _saveTimer.Stop();
        // Stop then Start restarts the 600 ms wait, so four steps 200 ms apart lead to a single
        // save about 600 ms after the last one.
        _saveTimer.Start();
        return true;
    }

    /// <summary>
    /// Passe directement au cran <paramref name="level"/> — le geste du
    /// clic sur un cran de la palette, traduit en crans relatifs depuis le
    /// cran que rendent les réglages.
    /// </summary>
    public bool TrySet(int level, string origine, out AiRung rung)
        => TryStep(Math.Clamp(level, AiPower.MinLevel, AiPower.MaxLevel) - Level, origine, out rung);

    /// <summary>
    /// Sauvegarde immédiate de ce qui attend le regroupement. Sans rien en
    /// attente, ne fait rien.
    /// </summary>
    public void Flush()
    {
        // IsEnabled serves as the pending flag: it is true only between a change and its save, and
        // it is still true inside the Tick handler.
        if (!_saveTimer.IsEnabled)
            return;
        // Stopping before saving keeps the timer from ticking again and saving a second time.
        _saveTimer.Stop();

        AiSettings ai = _settings.Current.Ai;
        PersistResult result = _settings.Save();
        (string? model, string? effort) = AiPower.PairFor(ai);

        // The level is recomputed from the settings as saved, and a null effort is logged as
        // "omis".
        string cran = $"{AiPower.CurrentLevel(ai)} "
            + $"({model}, effort {effort ?? "omis"}), "
            + $"origine {_origine} — {PersistResult.Describe(result.Issue)}";
        _log.Info($"Puissance IA → cran {cran}.");

        // The log line is written whatever the outcome; only the raised event differs.
        if (result.Succeeded)
            Saved?.Invoke();
        else
            SaveFailed?.Invoke(result);
    }
}
