/*
 * Headless self-test of the AI correction (--selftest-correction <report>): runs the selected
 * provider's correction on a few dictated sentences with typical recognition faults, times each
 * call and writes a Markdown report. When the provider is not ready (AI off, no key) it writes a
 * short "not run" report and returns 2; otherwise 0 once the report is written.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace VoxLocal.Services;

public static class CorrectionSelfTest
{
    private static readonly (string Id, string Texte)[] Corpus =
    [
        ("homophones", "je voulais savoir si tu a reçu les fichier que je t'ai envoyer hier"),
        ("ponctuation", "bonjour Marie est-ce que la réunion de demain est maintenue merci"),
        ("intact", "La réunion est maintenue demain à dix heures."),
    ];

    public static int Run(AiRewriteService service, SettingsService settings, CredentialStore credentials, string reportPath)
    {
        if (!service.IsAvailable)
            return Echec(reportPath, $"Prestataire « {AiRewriteService.DisplayNameOf(settings.Current.Ai.Provider)} » indisponible : "
                + (credentials.HasKey(settings.Current.Ai.Provider) ? "la retouche IA est désactivée." : "aucune clé API enregistrée.")
                + " Paramètres → IA.");

        var sb = new StringBuilder();
        sb.AppendLine("# Auto-test de la correction IA").AppendLine();
        sb.AppendLine("| Cas | Statut | Durée | Avant | Après |");
        sb.AppendLine("|---|---|---|---|---|");
        foreach (var (id, texte) in Corpus)
        {
            var sw = Stopwatch.StartNew();
            var result = service.CorrectAsync(texte, CancellationToken.None).GetAwaiter().GetResult();
            sw.Stop();
            sb.Append(CultureInfo.InvariantCulture,
                $"| {id} | {result.Status} | {sw.ElapsedMilliseconds} ms | {texte} | {result.Text ?? result.Message ?? "—"} |").AppendLine();
        }
        File.WriteAllText(reportPath, sb.ToString(), new UTF8Encoding(true));
        return 0;
    }

    private static int Echec(string reportPath, string message)
    {
        File.WriteAllText(reportPath, "# Auto-test de la correction IA — NON DÉROULÉ\n\n" + message + "\n", new UTF8Encoding(true));
        return 2;
    }
}
