/*
 * Builds the rows and text keys of the gestures screen. Lignes turns the gesture list chosen by
 * OnboardingFlow.Gestes into rows, and each row carries its shortcut split into keycaps. The two
 * key pickers choose the subtitle from the row count and the note from the continuous-dictation
 * and palette flags, one key for each of the four combinations.
 */
namespace VoxLocal.Core;

/// <summary>Une ligne de la liste de gestes — le geste, ses capuchons, ses libellés.</summary>
/// <param name="Geste">Ce que la ligne vise.</param>
/// <param name="Capuchons">Le raccourci du geste, découpé touche par touche.</param>
/// <param name="CleDuNom">La clé de ressource du nom du geste.</param>
/// <param name="CleDeLaDescription">Idem pour la description.</param>
public readonly record struct LigneDeGeste(
    OnboardingGesture Geste,
    IReadOnlyList<string> Capuchons,
    string CleDuNom,
    string CleDeLaDescription);

/// <summary>
/// La liste de gestes du parcours : le parcours <b>énumère</b> ce que l'app peut.
/// </summary>
public static class OnboardingGestes
{
    /// <summary>La clé de la mention, selon que la dictée continue et la palette sont actives.</summary>
    public static string CleDeLaMention(bool dicteeContinueActive, bool paletteActive)
        => dicteeContinueActive
            ? paletteActive ? "Parcours_Gestes_Mention_ToutActif" : "Parcours_Gestes_Mention_Continue"
            : paletteActive ? "Parcours_Gestes_Mention_Palette" : "Parcours_Gestes_Mention_AActiver";

    /// <summary>La clé du sous-titre : au pluriel au-delà d'une ligne.</summary>
    public static string CleDuSousTitre(int nombreDeLignes)
        => nombreDeLignes > 1
            ? "Parcours_Gestes_SousTitre"
            : "Parcours_Gestes_SousTitre_Un";

    /// <summary>Une ligne par geste énuméré, avec les capuchons de son raccourci.</summary>
    public static IReadOnlyList<LigneDeGeste> Lignes(
        OnboardingState etat,
        string libelleDicter,
        string libelleRetoucher)
    {
        // A capacity of 2 matches the most that OnboardingFlow.Gestes can return, Dicter alone or
        // Dicter then Retoucher, and the rows keep that order.
        var lignes = new List<LigneDeGeste>(2);
        foreach (var geste in OnboardingFlow.Gestes(etat))
        {
            // Each gesture uses its own caller-supplied label, so the Retoucher row shows the
            // rewrite shortcut split by OnboardingHotkey.Capuchons; a blank label gives a row with
            // no keycaps.
            if (geste == OnboardingGesture.Retoucher)
            {
                lignes.Add(new LigneDeGeste(
                    OnboardingGesture.Retoucher,
                    OnboardingHotkey.Capuchons(libelleRetoucher),
                    "Parcours_Gestes_Retoucher_Nom",
                    "Parcours_Gestes_Retoucher_Description"));
            }
            else
            {
                // Any gesture other than Retoucher is shown as the Dicter row, with the dictation
                // label.
                lignes.Add(new LigneDeGeste(
                    OnboardingGesture.Dicter,
                    OnboardingHotkey.Capuchons(libelleDicter),
                    "Parcours_Gestes_Dicter_Nom",
                    "Parcours_Gestes_Dicter_Description"));
            }
        }

        return lignes;
    }
}
