/*
 * Drives the shortcut screen of the guide: it records whether the real dictation shortcut was
 * pressed, holds the error message to show, and replaces a conflicting shortcut. A replacement
 * goes through the injected registration delegate first and is written to settings only once the
 * system has accepted it. A failed write rolls back both the settings and the system registration.
 * Static helpers split a shortcut label into keycaps and size them for display.
 */
using VoxLocal.Models;
using VoxLocal.Services;

namespace VoxLocal.Core;

/// <summary>Le résultat du raccourci de <b>remplacement</b> de l'écran du raccourci.</summary>
/// <param name="Enregistre">Le système a pris la combinaison.</param>
/// <param name="Ecriture">Le résultat de l'écriture des réglages.</param>
/// <param name="Erreur">Le message que l'écran doit afficher, s'il y en a un.</param>
/// <param name="SystemeCoherent">
/// <c>false</c> quand l'écriture a échoué et que la combinaison précédente n'a pas pu être
/// réenregistrée.
/// </param>
public readonly record struct RemplacementDeTouche(
    bool Enregistre,
    PersistResult Ecriture,
    string? Erreur,
    bool SystemeCoherent = true)
{
    /// <summary>
    /// Enregistré auprès du système <b>et</b> écrit dans les réglages.
    /// </summary>
    public bool Retenu => Enregistre && Ecriture.Succeeded;
}

/// <summary>
/// Le raccourci de l'écran du raccourci : appui attendu et remplacement en cas de conflit.
/// </summary>
public sealed class OnboardingHotkey
{
    /// <summary>
    /// Incoming hotkey identifiers are compared against this value in EstLAppuiAttendu, and Appuyer
    /// ignores any other identifier.
    /// </summary>
    private const int IdentifiantDeDictee = HotkeyManager.DictationId;

    private readonly SettingsService _reglages;
    private readonly Logger _log;
    private readonly EssaiDEnregistrement _enregistrer;

    public OnboardingHotkey(
        SettingsService reglages,
        Logger log,
        EssaiDEnregistrement enregistrer,
        string? erreurAuDemarrage = null)
    {
        _reglages = reglages;
        _log = log;
        _enregistrer = enregistrer;

        // A registration failure at startup is shown at once, and the first replacement that is
        // kept clears it.
        MessageDErreur = erreurAuDemarrage;
    }

    /// <summary>Le libellé du raccourci actuel.</summary>
    public string Libelle => _reglages.Current.Hotkey.Display;

    /// <summary>
    /// Le message d'erreur visible, initialisé par l'erreur au démarrage.
    /// </summary>
    public string? MessageDErreur { get; private set; }

    /// <summary>
    /// Le raccourci de dictée a réellement été appuyé.
    /// </summary>
    public bool Appuye { get; private set; }

    /// <summary>Un raccourci de remplacement a été retenu.</summary>
    public bool Resolu { get; private set; }

    public static IReadOnlyList<string> Capuchons(string? libelle)
    {
        if (string.IsNullOrWhiteSpace(libelle))
        {
            return Array.Empty<string>();
        }

        var capuchons = new List<string>(capacity: 3);
        // Splits on plus signs, trims each piece and drops the empty ones: "Ctrl + Alt + D" gives
        // Ctrl, Alt and D, while "Ctrl++" gives only Ctrl.
        foreach (var morceau in libelle.Split('+'))
        {
            var coupe = morceau.Trim();
            if (coupe.Length > 0)
            {
                capuchons.Add(coupe);
            }
        }

        return capuchons;
    }

    /// <summary>
    /// La largeur d'un capuchon selon son libellé : large au-delà d'un caractère.
    /// </summary>
    public static double LargeurDuCapuchon(string? capuchon)
        => (capuchon?.Trim().Length ?? 0) > 1 ? 136 : 88;

    /// <summary>Vrai si l'identifiant est celui du raccourci de dictée.</summary>
    public static bool EstLAppuiAttendu(int identifiant) => identifiant == IdentifiantDeDictee;

    /// <summary>Note l'appui sur le raccourci de dictée ; <c>false</c> pour tout autre raccourci.</summary>
    public bool Appuyer(int identifiant)
    {
        if (!EstLAppuiAttendu(identifiant))
        {
            return false;
        }

        // Repeated presses still return true, but only the first one sets Appuye and writes the
        // log line.
        if (!Appuye)
        {
            Appuye = true;
            _log.Info("Parcours, écran ③ : appui réel sur le raccourci de dictée.");
        }

        return true;
    }

    /// <summary>
    /// Enregistre puis écrit un raccourci de remplacement ; si l'écriture échoue, les réglages et la
    /// combinaison précédente sont rétablis.
    /// </summary>
    public RemplacementDeTouche Remplacer(uint modificateurs, uint toucheVirtuelle, string? libelle)
    {
        // Registration with the system comes first, so settings are not written for a combination
        // the system refused.
        if (!_enregistrer(modificateurs, toucheVirtuelle, out var refus))
        {
            // A blank refusal keeps any earlier message, so the screen does not lose its error
            // text.
            if (!string.IsNullOrWhiteSpace(refus))
            {
                MessageDErreur = refus;
            }

            _log.Warn($"Parcours, écran ③ : remplaçant refusé (modificateurs=0x{modificateurs:X}, " +
                      $"vk=0x{toucheVirtuelle:X}).");
            // Nothing was written, so the result pairs Enregistre false with PersistResult.Ok, and
            // Retenu is false only because of the refusal.
            return new RemplacementDeTouche(false, PersistResult.Ok, MessageDErreur);
        }

        var precedent = _reglages.Current.Hotkey;
        // A blank label keeps the previous display text, so only the key combination changes.
        _reglages.Current.Hotkey = new HotkeySettings
        {
            Modifiers = modificateurs,
            VirtualKey = toucheVirtuelle,
            Display = string.IsNullOrWhiteSpace(libelle) ? precedent.Display : libelle.Trim(),
        };

        // The new combination is already live with the system when this write runs; the branch
        // below undoes both if the write fails.
        var ecriture = _reglages.Save();
        if (!ecriture.Succeeded)
        {
            // Settings go back to the previous shortcut before it is registered again. If that
            // registration fails, SystemeCoherent is false: the new combination stays registered
            // while the settings hold the old one.
            _reglages.Current.Hotkey = precedent;
            var restaure = _enregistrer(precedent.Modifiers, precedent.VirtualKey, out _);
            if (!restaure)
            {
                _log.Warn("Parcours, écran ③ : raccourci NON écrit ET combinaison précédente non réenregistrable — le système garde la nouvelle jusqu'au redémarrage.");
            }

            _log.Info("Parcours, écran ③ : raccourci de remplacement NON retenu — " +
                      PersistResult.Describe(ecriture.Issue) + ".");
            // No error text is set here; the caller reads the failure from Ecriture, and Retenu is
            // false because the write did not succeed.
            return new RemplacementDeTouche(true, ecriture, null, restaure);
        }

        // Resolu is set only on this path, and nothing in this class resets it.
        Resolu = true;
        MessageDErreur = null;
        _log.Info("Parcours, écran ③ : raccourci de remplacement retenu " +
                  $"(modificateurs=0x{modificateurs:X}, vk=0x{toucheVirtuelle:X}).");
        return new RemplacementDeTouche(true, ecriture, null);
    }
}
