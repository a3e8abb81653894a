/*
 * Holds an action suggestion (a summary, an optional tool tag, a launch target and optional raw
 * JSON arguments) and a result that pairs an agent status with such a suggestion and a message. A
 * suggestion counts as needing confirmation exactly when it has a tool tag. Its arguments can be
 * flattened into "name : value" lines for display.
 */
using System.Text;
using System.Text.Json;

namespace VoxLocal.Services;

/// <summary>
/// Une proposition d'action que l'agent invite le user à lancer lui-même, en
/// cliquant sur un bouton.
///
/// Pourquoi "proposition" plutôt qu'un appel de fonction automatique :
/// - Garde l'humain dans la boucle pour toute action irréversible ou sensible
///   (envoyer un mail, modifier un fichier). Le user voit le résumé, les
///   paramètres, et décide.
/// - L'agent ne fabrique jamais une URL bidouillée directement visible par le
///   user dans la conversation — la fenêtre Chat reste propre, l'URL ne
///   s'ouvre que si le user clique.
/// - Le mécanisme `tools` côté llama-server est juste un canal pour que le
///   LLM choisisse une fonction parmi une liste — il ne déclenche rien tout
///   seul. Notre handler côté C# intercepte l'appel, l'empile dans la fenêtre
///   Chat, et c'est tout.
/// </summary>
public sealed record ActionProposal(
    string Summary,         // résumé humain, ex "Envoyer un mail à un contact"
    string? Tool,           // tag interne pour analytics/debug ("create_email_draft"…)
    string Target,          // URL lancée si le user clique, ex "mailto:...?subject=..."
    string? Arguments = null)  // JSON brut des args reçus de l'API, pour affichage discret
{
    /// <summary>True si l'action porte un tag d'outil : il faut alors la
    /// proposer au user pour confirmation.</summary>
    public bool NeedsConfirmation => Tool is not null;

    /// <summary>
    /// Petite représentation textuelle des arguments JSON pour l'affichage côté
    /// chat : on aplatit le JSON en "key: value" + on coupe les valeurs trop
    /// longues. Retourne null si pas d'arguments exploitables.
    /// </summary>
    public string? DescribeArguments(int maxPerValue = 120)
    {
        // Null or empty arguments return null before any parsing.
        if (string.IsNullOrEmpty(Arguments)) return null;
        try
        {
            using var doc = JsonDocument.Parse(Arguments);
            // Only a JSON object yields lines; an array or scalar at the root returns null.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;

            var parts = new List<string>();
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                // Strings are unquoted, while numbers, booleans and nested values keep their raw
                // JSON text, so {"n":5,"s":"hi"} gives "n : 5" and "s : hi".
                string raw = prop.Value.ValueKind == JsonValueKind.String
                    ? prop.Value.GetString() ?? ""
                    : prop.Value.GetRawText();
                // Line breaks become spaces so that each argument stays on the single line it gets
                // in the '\n' join.
                raw = raw.Replace('\n', ' ').Replace('\r', ' ').Trim();
                // With the default of 120, a 200-character value keeps 120 characters plus the
                // ellipsis.
                if (raw.Length > maxPerValue) raw = raw[..maxPerValue] + "…";
                parts.Add($"{prop.Name} : {raw}");
            }
            // An empty object {} returns null.
            return parts.Count == 0 ? null : string.Join('\n', parts);
        }
        catch (JsonException)
        {
            // Malformed JSON is handled like having no arguments.
            return null;
        }
    }
}

/// <summary>
/// Résultat d'un appel à LLMActionsTool.TryBuild*(). On renvoie un record
/// commun pour ne pas faire exploser l'API avec 5 méthodes TryBuild* distinctes
/// (chacune qui lève une exception à chaque validation sera plus naturelle en
/// Python mais lourde en C#).
/// </summary>
public sealed record ActionProposalResult(AgentStatus Status, ActionProposal? Proposal, string? Message)
{
    /// <summary>
    /// An Ok status with a null proposal still counts as not ok.
    /// </summary>
    public bool IsOk => Status == AgentStatus.Ok && Proposal is not null;
}
