/*
 * Maps a five-level power scale to model and effort pairs and back, for two regimes: a fixed
 * Anthropic scale, and a separate scale for the "openai" preset of the OpenAI-compatible provider.
 * A level is never stored. CurrentLevel scores the saved pair and picks the nearest rung, and
 * ApplyFor writes a rung's exact pair back, so reading after writing returns that rung. The
 * methods ending in For choose the regime from the provider string and route to the Anthropic or
 * Compat variants.
 */
using VoxLocal.Models;

namespace VoxLocal.Services;

/// <summary>
/// Un cran de la puissance IA — un couple modèle-effort.
///
/// <para>
/// <paramref name="Model"/> et <paramref name="Effort"/> sont ce qui part
/// réellement à l'envoi : ce sont eux qui font foi, <paramref name="Label"/>
/// n'est qu'un texte. <paramref name="Effort"/> vaut <c>null</c> sur un
/// modèle qui n'accepte pas l'effort (voir <see cref="AiPower.Rung"/>).
/// </para>
/// </summary>
public readonly record struct AiRung(
    int Level,
    string Model,
    string? Effort,
    string Label,
    string ShortLabel)
{
    /// <summary>Ce cran fait réfléchir — un effort est envoyé.</summary>
    public bool Thinking => Effort is not null;
}

/// <summary>
/// La puissance de l'IA : une échelle numérotée de 1 à 5.
///
/// <para>
/// Une seule échelle de 5 couples modèle-effort, sur laquelle interface,
/// raccourci et molette agissent de la même façon.
/// </para>
///
/// <para>
/// Le modèle et l'effort font foi pour l'envoi. Le cran est lu d'après ce
/// couple (<see cref="LevelOf"/>), pas d'après un compteur à part — un état
/// qui ne peut pas diverger de ce qui est enregistré et envoyé.
/// </para>
///
/// <para>
/// Chaque effort a son budget de sortie (<see cref="MaxTokensFor"/>).
/// </para>
/// </summary>
public static class AiPower
{
    /// <summary>Bornes inclusives de l'échelle.</summary>
    public const int MinLevel = 1;
    /// <summary>
    /// Both scale arrays hold exactly MaxLevel rungs, and every lookup clamps to these bounds and
    /// then indexes with level minus one.
    /// </summary>
    public const int MaxLevel = 5;

    /// <summary>Valeur de repli quand aucun cran ne peut être lu.</summary>
    public const int DefaultLevel = 3;

    // Identifiants d'API en minuscules.
    /// <summary>« Claude Haiku 4.5 ».</summary>
    private const string ModelHaiku = "claude-haiku-4-5";

    /// <summary>« Claude Sonnet 5 ».</summary>
    private const string ModelSonnet = "claude-sonnet-5";

    /// <summary>« Claude Opus 5 ».</summary>
    private const string ModelOpus = "claude-opus-5";

    /// <summary>Le préréglage OpenAI compatible, le seul à avoir sa propre échelle.</summary>
    private const string PresetOpenAi = "openai";

    // Le préréglage OpenAI a sa propre échelle, au même gabarit : 5 crans,
    // une ligne par cran.
    /// <summary>GPT-5.6 Luna — le modèle le plus léger du préréglage OpenAI.</summary>
    private const string ModelLuna = "gpt-5.6-luna";
    /// <summary>GPT-5.6 Terra — le modèle central du préréglage OpenAI.</summary>
    private const string ModelTerra = "gpt-5.6-terra";
    /// <summary>GPT-5.6 Sol — le modèle le plus puissant du préréglage OpenAI.</summary>
    private const string ModelSol = "gpt-5.6-sol";

    // ================================================================
    //  Les cinq crans
    // ================================================================

    /// <summary>
    /// Les cinq crans de l'échelle Anthropic, du plus léger au plus puissant.
    /// </summary>
    /// <remarks>
    /// Cran 1 est Haiku ; crans 2 et 3 sont Sonnet, 4 et 5 Opus — le passage
    /// d'un modèle à l'autre se fait entre ces crans et nulle part ailleurs.
    /// L'effort d'un modèle qui ne l'accepte pas est retiré par
    /// <see cref="Rung"/>.
    /// </remarks>
    static readonly AiRung[] Scale =
    [
        new AiRung(1, ModelHaiku, "medium", "Claude Haiku 4.5 — corrections mécaniques, pas de réécriture", "Minimal"),
        new AiRung(2, ModelSonnet, "low",   "Claude Sonnet 5 · effort faible", "Rapide"),
        new AiRung(3, ModelSonnet, "medium","Claude Sonnet 5 · effort moyen", "Équilibré"),
        new AiRung(4, ModelOpus, "medium",  "Claude Opus 5 · effort moyen", "Soigné"),
        new AiRung(5, ModelOpus, "high",    "Claude Opus 5 · effort élevé", "Maximal"),
    ];

    /// <summary>
    /// L'échelle du préréglage OpenAI compatible : cinq crans au même
    /// gabarit que <see cref="Scale"/>, une ligne par cran.
    ///
    /// <para>
    /// Cran 1 Luna <c>low</c>, cran 2 Luna <c>medium</c>, cran 3 Terra
    /// <c>medium</c>, cran 4 Sol <c>medium</c>, cran 5 Sol <c>high</c>.
    /// </para>
    /// </summary>
    static readonly AiRung[] OpenAiScale =
    [
        new AiRung(1, ModelLuna, "low",   "GPT-5.6 Luna · effort faible — corrections mécaniques", "Minimal"),
        new AiRung(2, ModelLuna, "medium","GPT-5.6 Luna · effort moyen", "Rapide"),
        new AiRung(3, ModelTerra, "medium","GPT-5.6 Terra · effort moyen", "Équilibré"),
        new AiRung(4, ModelSol, "medium",  "GPT-5.6 Sol · effort moyen", "Soigné"),
        new AiRung(5, ModelSol, "high",    "GPT-5.6 Sol · effort élevé", "Maximal"),
    ];

    // ================================================================
    //  Cran <-> régime
    // ================================================================

    /// <summary>Résout un niveau (1..5) en cran. Hors bornes : ramené à une borne.</summary>
    public static AiRung Rung(int level)
    {
        // Out-of-range input is clamped rather than rejected, so Rung(0) gives level 1 and Rung(9)
        // gives level 5.
        int clamped = Math.Clamp(level, MinLevel, MaxLevel);
        AiRung r = Scale[clamped - 1];
        // The table's effort goes through EffortFor, so it comes back normalised, or null when
        // SupportsEffort rejects the model; Level, Model and both labels are copied unchanged from
        // the table.
        return r with { Effort = EffortFor(r.Model, r.Effort) };
    }

    /// <summary>
    /// Niveau du cran dont le couple est le plus proche de
    /// <paramref name="model"/> et <paramref name="effort"/>. Un modèle libre
    /// ou inconnu tombe aussi sur un cran. En cas d'égalité, le cran le moins
    /// exigeant l'emporte.
    /// </summary>
    public static int LevelOf(string? model, string? effort)
    {
        // The input pair is scored once, then each rung's own pair is scored the same way, and the
        // smallest absolute difference wins.
        int score = ScoreOf(model, effort);
        int best = DefaultLevel;
        // Starting at int.MaxValue means level 1 always wins the first comparison, so DefaultLevel
        // is only an initial value and is always replaced.
        int bestDelta = int.MaxValue;
        for (int level = 1; level <= MaxLevel; level++)
        {
            AiRung r = Scale[level - 1];
            int delta = Math.Abs(ScoreOf(r.Model, r.Effort) - score);
            // Strict less-than keeps the first, lowest level on ties. If SupportsEffort accepts
            // all three models, the rung scores are 1, 2, 3, 5 and 6. A Sonnet pair with effort
            // high scores 4, which gives deltas 3, 2, 1, 1 and 2, so level 3 beats level 4.
            if (delta < bestDelta)
            {
                bestDelta = delta;
                best = level;
            }
        }
        return best;
    }

    /// <summary>
    /// Score d'un couple : le classement du modèle (Haiku 0, Sonnet 2, Opus 4)
    /// porte le cran, puis l'effort le départage (0, 1, 2) quand le modèle
    /// accepte l'effort (<see cref="AiRewriteService.SupportsEffort"/>). Un
    /// modèle libre ou inconnu reçoit le score Sonnet : le milieu de
    /// l'échelle, discriminé par l'effort.
    /// </summary>
    static int ScoreOf(string? model, string? effort)
    {
        // Null becomes empty and surrounding spaces are dropped. Matching is by case-insensitive
        // prefix, so any id starting with the Haiku or Opus identifier gets that model's rank, and
        // everything else gets 2.
        string id = (model ?? string.Empty).Trim();
        int modele = id.StartsWith(ModelHaiku, StringComparison.OrdinalIgnoreCase) ? 0
                   : id.StartsWith(ModelOpus, StringComparison.OrdinalIgnoreCase) ? 4
                   : 2;
        // An empty id skips the SupportsEffort check and is scored by effort alone on the middle
        // rank, so a null model with effort low scores 2. A non-empty id whose model takes no
        // effort gets its bare rank, whatever effort is stored.
        if (id.Length > 0 && !AiRewriteService.SupportsEffort(id))
            return modele;
        // Effort adds 0, 1 or 2 after SanitizeEffort, so an unknown or empty effort counts as
        // medium; Opus with high scores 4 plus 2, that is 6.
        return modele + (SanitizeEffort(effort) switch { "low" => 0, "high" => 2, _ => 1 });
    }

    /// <summary>
    /// Monte ou descend d'autant de crans que <paramref name="notches"/>
    /// (négatif : descend), en restant dans les bornes. 0 rend le cran courant.
    /// </summary>
    public static int Step(int level, int notches)
        => (int)Math.Clamp((long)Math.Clamp(level, MinLevel, MaxLevel) + notches, MinLevel, MaxLevel);

    /// <summary>
    /// Écrit le couple du cran dans les réglages. Rend <c>false</c> — et
    /// n'écrit rien — si les réglages portent déjà ce couple.
    /// </summary>
    public static bool Apply(AiSettings ai, int level)
    {
        // The level is clamped the same way as in Rung, so Apply(ai, 0) writes rung 1's pair.
        AiRung r = Scale[Math.Clamp(level, MinLevel, MaxLevel) - 1];
        // String equality here is ordinal and case-sensitive, so a stored model that differs only
        // in case counts as a change and is overwritten. The false return lets callers skip
        // invalidation, notification and saving.
        if (ai.Model == r.Model && ai.Effort == r.Effort)
            return false;
        ai.Model = r.Model;
        ai.Effort = r.Effort;
        return true;
    }

    // ================================================================
    //  Effort effectif & budget de réponse
    // ================================================================

    /// <summary>
    /// Clamp <c>effort</c> sur <c>low</c>/<c>medium</c>/<c>high</c> ; toute
    /// autre valeur, vide incluse, retombe sur <c>medium</c>.
    /// </summary>
    public static string SanitizeEffort(string? effort)
        => (effort ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "low" => "low",
            // xhigh/max sont ramenés à high.
            "high" or "xhigh" or "max" => "high",
            _ => "medium",
        };

    /// <summary>
    /// L'effort qui partira réellement : <see langword="null"/> pour un modèle
    /// qui n'accepte aucun effort, l'effort réglé normalisé sinon.
    /// </summary>
    public static string? EffortFor(string? model, string? effort)
        => AiRewriteService.SupportsEffort(model) ? SanitizeEffort(effort) : null;

    /// <summary>
    /// Budget de sortie d'un appel selon son effort effectif : 16 384 en
    /// <c>high</c>, 8 192 sinon.
    /// </summary>
    public static int MaxTokensFor(string? effortEffectif)
        => SanitizeEffort(effortEffectif) == "high" ? 16_384 : 8_192;

    /// <summary>
    /// Ce cran fait-il réfléchir ? Vrai dès que son couple envoie un effort
    /// (<see cref="AiRung.Thinking"/>), soit à partir du cran 2.
    /// </summary>
    public static bool ThinksAt(int level)
        => Rung(level).Thinking;

    /// <summary>
    /// Délai minimal exigé par les crans élevés : 60 s au cran 4, 90 s au
    /// cran 5, aucun sinon.
    /// </summary>
    public static int TimeoutFloorFor(int level)
        => Math.Clamp(level, MinLevel, MaxLevel) switch
        {
            4 => 60,
            5 => 90,
            _ => 0,
        };

    /// <summary>
    /// Délai client réellement appliqué : la plus haute des exigences, dans
    /// les bornes 5..120 s.
    /// </summary>
    public static int ClientTimeoutSeconds(int rewriteSeconds, int autoCorrectSeconds, int level)
        => Math.Clamp(
            Math.Max(Math.Max(rewriteSeconds, autoCorrectSeconds), TimeoutFloorFor(level)),
            5, 120);

    // ================================================================
    //  Régime OpenAI
    // ================================================================

    /// <summary>
    /// L'échelle du préréglage, ou <see langword="null"/> s'il n'en a pas.
    /// </summary>
    static AiRung[]? CompatScale(string? preset)
        => string.Equals(preset, PresetOpenAi, StringComparison.Ordinal) ? OpenAiScale : null;

    /// <summary>Vrai si le préréglage est suivi par l'échelle de puissance.</summary>
    public static bool HasCompatScale(string? preset) => CompatScale(preset) is not null;

    /// <summary>Le cran du préréglage externe. Hors bornes : ramené à une borne.</summary>
    public static AiRung CompatRung(string? preset, int level)
    {
        // Only the exact, case-sensitive preset "openai" has a scale. Any other preset, null
        // included, gets a placeholder rung at DefaultLevel with an empty model and a null effort,
        // so callers still have a label to show.
        AiRung[]? scale = CompatScale(preset);
        if (scale is null)
            return new AiRung(DefaultLevel, string.Empty, null, "Pas d'échelle sur ce préréglage", "—");
        // Unlike Rung, this returns the table's effort as stored, without passing it through
        // SanitizeEffort or SupportsEffort.
        return scale[Math.Clamp(level, MinLevel, MaxLevel) - 1];
    }

    /// <summary>
    /// Niveau du cran du préréglage dont le couple est le plus proche de
    /// <paramref name="model"/> et <paramref name="effort"/>. En cas
    /// d'égalité, le cran le moins exigeant l'emporte.
    /// </summary>
    public static int CompatLevelOf(string? preset, string? model, string? effort)
    {
        AiRung[]? scale = CompatScale(preset);
        if (scale is null)
            return DefaultLevel;
        int score = CompatScore(scale, model, effort);
        int best = DefaultLevel;
        int bestDelta = int.MaxValue;
        for (int level = 1; level <= MaxLevel; level++)
        {
            // On the OpenAI scale the rung scores are 0, 1, 4, 7 and 8. An unknown model with
            // effort high scores 5, which gives deltas 5, 4, 1, 2 and 3, so level 3 wins; strict
            // less-than keeps the lowest level on ties.
            int delta = Math.Abs(CompatScore(scale, scale[level - 1].Model, scale[level - 1].Effort) - score);
            if (delta < bestDelta)
            {
                bestDelta = delta;
                best = level;
            }
        }
        return best;
    }

    /// <summary>
    /// Score d'un couple du préréglage externe : le rang du modèle dans l'ordre
    /// de l'échelle, multiplié par trois, porte le cran ; l'effort le
    /// départage (0, 1, 2). Un modèle libre ou inconnu reçoit le rang du
    /// modèle central.
    /// </summary>
    static int CompatScore(AiRung[] scale, string? model, string? effort)
    {
        string id = (model ?? string.Empty).Trim();
        // Rangs dans l'ordre de l'échelle : Luna 0, Terra 1, Sol 2.
        int rang = -1;
        // compte counts distinct models in table order, and a row counts only when its model
        // differs from the previous row's, so the repeated Luna and Sol rows add no rank and
        // compte ends at 3.
        int compte = 0;
        string? dernier = null;
        foreach (AiRung r in scale)
        {
            if (!string.Equals(r.Model, dernier, StringComparison.Ordinal))
            {
                // Distinctness between table rows is checked ordinally, but the stored id matches
                // case-insensitively after trimming, so an upper-case Sol id padded with spaces
                // still gets rank 2.
                if (string.Equals(r.Model, id, StringComparison.OrdinalIgnoreCase))
                    rang = compte;
                compte++;
                dernier = r.Model;
            }
        }
        // An unmatched id, empty included, takes compte / 2, that is 3 / 2 = 1 by integer
        // division, which is the middle model.
        if (rang < 0)
            rang = compte / 2;
        // Multiplying the rank by three keeps each model's effort band of 0..2 apart from the next
        // one, so Sol with high scores 2 × 3 + 2 = 8 and Terra stays within 3..5.
        return (rang * 3) + (SanitizeEffort(effort) switch { "low" => 0, "high" => 2, _ => 1 });
    }

    /// <summary>
    /// Écrit le couple du cran du préréglage dans ses réglages. Rend
    /// <c>false</c> — et n'écrit rien — si le préréglage n'a pas d'échelle ou
    /// s'il porte déjà ce couple.
    /// </summary>
    public static bool CompatApply(CompatProviderSettings compat, int level)
    {
        // A preset without a scale returns false and writes nothing, so ApplyFor on such a preset
        // leaves the settings untouched.
        AiRung[]? scale = CompatScale(compat.Preset);
        if (scale is null)
            return false;
        AiRung r = scale[Math.Clamp(level, MinLevel, MaxLevel) - 1];
        // Ordinal comparison, as in Apply; the false return tells the controller that nothing
        // changed.
        if (compat.Model == r.Model && compat.Effort == r.Effort)
            return false;
        compat.Model = r.Model;
        compat.Effort = r.Effort;
        return true;
    }

    /// <summary>L'effort effectif (clampé) du préréglage externe.</summary>
    public static string? CompatEffortFor(string? preset, string? effort)
        => HasCompatScale(preset) ? SanitizeEffort(effort) : null;

    // ================================================================
    //  Dispatch sur le régime actif
    // ================================================================

    /// <summary>
    /// Les réglages passent-ils par le serveur OpenAI compatible
    /// (<c>Ai.Compat</c>) plutôt que par le couple <c>Ai.Model</c>/<c>Ai.Effort</c> ?
    /// </summary>
    static bool UsesCompatPair(AiSettings ai)
        => string.Equals(ai.Provider, "openai-compat", StringComparison.Ordinal);

    /// <summary>
    /// Le cran courant, d'après le régime actif. Le préréglage OpenAI a sa
    /// propre échelle de cinq couples ; le reste garde l'échelle Anthropic.
    /// </summary>
    public static int CurrentLevel(AiSettings ai)
        => UsesCompatPair(ai)
            ? CompatLevelOf(ai.Compat.Preset, ai.Compat.Model, ai.Compat.Effort)
            : LevelOf(ai.Model, ai.Effort);

    /// <summary>Le cran du régime actif — l'étiquette du réglage visible.</summary>
    public static AiRung RungFor(AiSettings ai, int level)
        => UsesCompatPair(ai) ? CompatRung(ai.Compat.Preset, level) : Rung(level);

    /// <summary>Écrit le couple du cran dans les réglages du régime actif.</summary>
    public static bool ApplyFor(AiSettings ai, int level)
        => UsesCompatPair(ai) ? CompatApply(ai.Compat, level) : Apply(ai, level);

    /// <summary>
    /// Le couple (modèle, effort) du régime actif, pour les journaux ; le
    /// modèle du serveur OpenAI compatible y est masqué.
    /// </summary>
    public static (string? Modele, string? Effort) PairFor(AiSettings ai)
        => UsesCompatPair(ai)
            ? (SettingsBounds.MaskModelForLog(ai.Compat.Model), CompatEffortFor(ai.Compat.Preset, ai.Compat.Effort))
            : (ai.Model, EffortFor(ai.Model, ai.Effort));

    /// <summary>
    /// Vrai s'il existe une échelle pour le régime actif : toujours hors du
    /// serveur OpenAI compatible (l'échelle Anthropic), et, pour celui-ci,
    /// dès que son préréglage en porte une.
    /// </summary>
    public static bool HasScaleFor(AiSettings ai)
        => !UsesCompatPair(ai) || HasCompatScale(ai.Compat.Preset);
}
