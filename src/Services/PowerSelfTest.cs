/*
 * Runs every AI power level from 1 to 5 on two fixed sample texts, times each rewrite, and writes
 * a Markdown report. Run first checks the provider, the API key and the AI switch. If any check
 * fails, it writes a short "not run" report and returns 2. Otherwise it applies each level to the
 * live Ai settings, invalidates the service client, and calls the rewrite for each case. A finally
 * block restores the model and effort before the report is written and 0 is returned. Redige
 * builds the report from the collected results: per-level timings, length ratios, and the returned
 * texts grouped by case.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using VoxLocal.Models;

namespace VoxLocal.Services;

/// Auto-test de la puissance IA : il EXERCE chaque cran sur un petit corpus
/// et écrit un rapport Markdown.
///
/// Il appelle directement <see cref="AiRewriteService"/> : exercer le service,
/// sans passer par les annonces.
public static class PowerSelfTest
{
    /// <summary>
    /// Redige uses Id to match results back to their Corpus entry. Instruction is sent along with
    /// Texte to the rewrite, while Nature is only printed in the report.
    /// </summary>
    private sealed record Cas(string Id, string Nature, string Instruction, string Texte);

    /// Deux cas, choisis pour tester deux choses différentes :
    /// la correction mécanique, et la réécriture qui demande du jugement.
    private static readonly Cas[] Corpus =
    [
        new("mecanique", "correction mécanique",
            Instruction: "corrige les fautes d'orthographe et de grammaire, sans rien reformuler",
            Texte: "les trois fichier que tu ma envoyer son corrompu, je peu pas les ouvrir, est ce que tu pourrai me les renvoyer stp"),
        new("jugement", "réécriture qui demande du jugement",
            Instruction: "améliore ce message tel un senior prompt engineer",
            Texte: "salut, je voulais savoir si tu pouvais regarder le truc dont on a parlé, c'est un peu urgent, merci"),
    ];

    public static int Run(AiRewriteService service, SettingsService settings,
        CredentialStore credentials, string reportPath)
    {
        // AiPower.Apply below writes into this same ai object, and the finally block restores only
        // its Model and Effort.
        var ai = settings.Current.Ai;

        // Prestataire non pris en charge (`SelfTestGuard`) → NON DÉROULÉ.
        if (!SelfTestGuard.IsSupported(settings.Current))
            return Echec(reportPath, SelfTestGuard.MessageRefus);

        // Each failed precondition still writes a report file and returns 2, so a caller can tell
        // "not run" apart from a completed run, which returns 0.
        if (!credentials.HasKey())
        {
            return Echec(reportPath, "Aucune clé API enregistrée. Paramètres → IA.");
        }
        if (!ai.Enabled)
        {
            return Echec(reportPath, "La retouche IA est désactivée. Paramètres → IA.");
        }

        // Les réglages sont sauvés puis RESTAURÉS : le harnais ne doit pas laisser
        // l'application sur le modèle du dernier cran joué.
        var lignee = ai.Model;
        var effort = ai.Effort;

        var results = new List<(int cran, Cas cas, AiRewriteResult res, long ms)>();
        try
        {
            for (var cran = 1; cran <= 5; cran++)
            {
                AiPower.Apply(ai, cran);

                // Le client garde le modèle avec lequel il a été ouvert : sans
                // invalidation, les cinq crans seraient joués avec LE MÊME modèle.
                service.InvalidateClient();

                foreach (var cas in Corpus)
                {
                    var sw = Stopwatch.StartNew();
                    // Blocking on each call keeps the rewrites sequential, so each Stopwatch times
                    // one rewrite alone. Five levels times two cases gives ten entries. If
                    // RewriteAsync throws, the loop stops, the finally block still restores the
                    // settings, and no report is written.
                    var result = service.RewriteAsync(cas.Texte, cas.Instruction,
                        CancellationToken.None).GetAwaiter().GetResult();
                    sw.Stop();
                    results.Add((cran, cas, result, sw.ElapsedMilliseconds));
                }
            }
        }
        finally
        {
            // This runs even when a rewrite throws. The client is invalidated again so that it
            // reopens with the restored model instead of the one from the last level tried.
            ai.Model = lignee;
            ai.Effort = effort;
            service.InvalidateClient();
        }

        // The report is written with a UTF-8 byte order mark, like the failure report written by
        // Echec.
        File.WriteAllText(reportPath, Redige(results), new UTF8Encoding(true));
        return 0;
    }

    private static int Echec(string reportPath, string message)
    {
        File.WriteAllText(reportPath,
            "# Auto-test de la puissance IA — NON DÉROULÉ\n\n" + message + "\n",
            new UTF8Encoding(true));
        return 2;
    }

    private static string Redige(List<(int cran, Cas cas, AiRewriteResult res, long ms)> r)
    {
        var sb = new StringBuilder();
        sb.AppendLine("# Auto-test de la puissance IA — lot 22 (§7.16.10)").AppendLine();
        sb.AppendLine("Réglages restaurés en fin de test ; **rien n'a été enregistré**.").AppendLine();

        sb.AppendLine("## Latence et coût par cran").AppendLine();
        sb.AppendLine("| Cran | Modèle | Effort | Cas | Statut | Durée | Jetons e/s | Car. |");
        sb.AppendLine("|---|---|---|---|---|---|---|---|");
        foreach (var (cran, cas, res, ms) in r)
        {
            var rung = AiPower.Rung(cran);
            // Model and effort are read back from AiPower.Rung for the level, and a missing effort
            // is shown as omitted. The token column is a dash on every row, and the character
            // count becomes a dash when Text is null.
            sb.Append(CultureInfo.InvariantCulture,
                $"| {cran} | `{rung.Model}` | {rung.Effort ?? "*omis*"} | {cas.Id} | {res.Status} | {ms} ms | — | {res.Text?.Length.ToString(CultureInfo.InvariantCulture) ?? "—"} |")
              .AppendLine();
        }
        sb.AppendLine();

        sb.AppendLine("## Le cran 1 comprime-t-il ? (§7.12.4)").AppendLine();
        sb.AppendLine("Le lot 17 a mesuré qu'à effort faible, « améliore ce message » produisait une version **plus courte et plus floue**. Le cran 1 est en dessous de cette configuration. Un ratio inférieur à 1 sur le cas « jugement » confirme le défaut ; son libellé doit alors l'annoncer.").AppendLine();
        sb.AppendLine("| Cran | Cas | Longueur d'origine | Longueur rendue | Ratio |");
        sb.AppendLine("|---|---|---|---|---|");
        // Only results with status Ok are measured here, and a ratio below 1 means the rewrite
        // came back shorter. For example, an original of 100 characters rewritten to 80 gives
        // 0.80.
        foreach (var (cran, cas, res, _) in r.Where(x => x.res.Status == AiRewriteStatus.Ok))
        {
            var ratio = cas.Texte.Length == 0 ? 0 : (double)res.Text!.Length / cas.Texte.Length;
            sb.AppendLine(CultureInfo.InvariantCulture,
                $"| {cran} | {cas.Id} | {cas.Texte.Length} | {res.Text!.Length} | {ratio:0.00} |");
        }
        sb.AppendLine();

        // Les textes rendus : la seule mesure qu'un harnais ne sait pas faire.
        sb.AppendLine("## Les textes rendus").AppendLine();
        foreach (var cas in Corpus)
        {
            sb.AppendLine(CultureInfo.InvariantCulture, $"### {cas.Id} — {cas.Nature}").AppendLine();
            sb.AppendLine(CultureInfo.InvariantCulture, $"*Instruction :* « {cas.Instruction} »").AppendLine();
            sb.AppendLine(CultureInfo.InvariantCulture, $"*Origine ({cas.Texte.Length} car.) :* {cas.Texte}").AppendLine();
            // Results are filtered by case Id and ordered by level, so each case lists levels 1 to
            // 5 in turn. A failed rewrite shows its status and message instead of a text.
            foreach (var (cran, _, res, ms) in r.Where(x => x.cas.Id == cas.Id).OrderBy(x => x.cran))
            {
                var rung = AiPower.Rung(cran);
                sb.AppendLine($"- **Cran {cran} ({rung.ShortLabel}, {ms} ms)** — " +
                    (res.Status == AiRewriteStatus.Ok ? res.Text : $"*{res.Status}* : {res.Message}"));
            }
            sb.AppendLine();
        }

        sb.AppendLine("## Ce qui reste à lire à la main").AppendLine();
        sb.AppendLine("Le harnais mesure la latence, la longueur et les statuts. La QUALITÉ d'une retouche est une lecture humaine : les textes ci-dessus sont là pour ça. Deux vérifications de bureau restent hors de sa portée — la molette elle-même (bulle et badge) et la synchronisation avec la fenêtre de paramètres ouverte.");
        return sb.ToString();
    }
}
