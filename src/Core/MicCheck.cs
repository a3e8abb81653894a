/*
 * Decides the microphone-check verdict from a window of level readings, and maps the verdict and
 * capture state to the failure screen and its text keys. Verdict keeps the highest positive
 * reading and counts the readings at or above SeuilEntendu; the crest decides "silent" and the
 * count decides "too weak" or "heard". The other helpers only read that verdict, plus whether the
 * capture opened and whether the window is complete.
 */
namespace VoxLocal.Core;

/// <summary>Verdict d’un essai micro.</summary>
public enum MicVerdict
{
    /// <summary>Aucune mesure, ou toutes presque nulles : le son n’arrive pas.</summary>
    Silencieux,

    /// <summary>Du son arrive, mais trop peu de mesures atteignent le seuil d’une voix.</summary>
    TropFaible,

    /// <summary>La voix est entendue.</summary>
    Entendu,
}

/// <summary>
/// Le verdict de l’essai micro, sans aucune transcription : le constat arrive avant
/// l’écran suivant.
/// </summary>
public static class MicCheck
{
    /// <summary>Sous ce plancher, la crête mesurée est jugée silencieuse.</summary>
    public const float PlancherSilence = 0.01f;

    /// <summary>Le seuil « parle près du micro » : une mesure qui l’atteint compte
    /// comme voix.</summary>
    public const float SeuilEntendu = 0.08f;

    /// <summary>
    /// Nombre de mesures au seuil nécessaires : une seule pointe ne fait pas « la voix ».
    /// </summary>
    public const int MesuresEntendues = 2;

    /// <summary>Réglages → Confidentialité → Microphone.</summary>
    public const string UriConfidentialite = "ms-settings:privacy-microphone";

    /// <summary>
    /// <paramref name="fenetre"/> : les mesures de la fenêtre d’essai. Pur, déterministe.
    /// Une fenêtre <c>null</c> ou vide vaut <see cref="MicVerdict.Silencieux"/>.
    /// </summary>
    public static MicVerdict Verdict(IReadOnlyList<float> fenetre)
    {
        if (fenetre is null || fenetre.Count == 0)
            return MicVerdict.Silencieux; // rien mesuré : ni crête ni compte.

        // Both start at zero, so a window holding only NaN or non-positive values ends as
        // Silencieux.
        float crete = 0;
        int entendues = 0;
        foreach (var m in fenetre)
        {
            // NaN et valeurs nulles ou négatives : ignorées.
            if (float.IsNaN(m) || m <= 0.0f)
                continue;
            if (m > crete)
                crete = m;
            // A reading can set the crest without counting as voice; [0.05, 0.09] gives crest 0.09
            // but only one reading at or above 0.08.
            if (m >= SeuilEntendu)
                entendues++;
        }

        // Checked first: with a crest under 0.01 no reading can reach 0.08, so the count is zero
        // anyway.
        if (crete < PlancherSilence)
            return MicVerdict.Silencieux;
        // [0.005, 0.09, 0.02] gives crest 0.09 and count 1, so TropFaible; [0.1, 0.2] gives count
        // 2, so Entendu.
        if (entendues < MesuresEntendues)
            return MicVerdict.TropFaible;
        return MicVerdict.Entendu;
    }

    /// <summary>La panne s’annonce si la capture n’est pas ouverte, ou si la fenêtre est
    /// complète sans que la voix soit entendue.</summary>
    public static bool PanneAAfficher(bool captureOuverte, MicVerdict verdict, bool fenetreComplete)
        => !captureOuverte || (fenetreComplete && verdict != MicVerdict.Entendu);

    /// <summary>
    /// Le titre de la panne : « parle plus près » quand la capture est ouverte et le
    /// son trop faible, la panne générale sinon.
    /// </summary>
    public static string CleDuTitreDePanne(bool captureOuverte, MicVerdict verdict)
        => captureOuverte && verdict == MicVerdict.TropFaible
            ? "Parcours_Micro_Faible_Titre"
            : "Parcours_Micro_Panne_Titre";

    /// <summary>
    /// Same rule as the title, so title and subtitle always come from the same pair.
    /// </summary>
    public static string CleDuSousTitreDePanne(bool captureOuverte, MicVerdict verdict)
        => captureOuverte && verdict == MicVerdict.TropFaible
            ? "Parcours_Micro_Faible_SousTitre"
            : "Parcours_Micro_Panne_SousTitre";

    /// <summary>
    /// UseShellExecute is needed to open an ms-settings: URI through the shell rather than start it
    /// as an executable.
    /// </summary>
    public static System.Diagnostics.ProcessStartInfo ReglagesDeConfidentialite()
        => new(UriConfidentialite) { UseShellExecute = true };
}
