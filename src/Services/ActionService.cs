/*
 * Turns a voice instruction on a note into an action through the local agent CLI, in two calls
 * under one session id. ProposeAsync lets the agent read with the servers' read tools and answer
 * with one JSON proposal (summary, write tool, launch target, arguments); ExecuteAsync resumes the
 * session with only the proposed tool allowed. Tool outcomes decide whether an action ran, failed
 * or is uncertain.
 */
using System.Text.Json;
using VoxLocal.Models;

namespace VoxLocal.Services;

public sealed class ActionService
{
    /// <summary>The JSON schema the agent's proposal must follow.</summary>
    internal const string ProposalSchema =
        "{\"type\":\"object\",\"properties\":{\"summary\":{\"type\":\"string\"},\"tool\":{\"type\":[\"string\",\"null\"]}," +
        "\"target\":{\"type\":\"string\"},\"arguments\":{\"type\":[\"object\",\"null\"]}},\"required\":[\"summary\"]}";

    private readonly Logger _log;
    private readonly SettingsService _settings;
    private readonly ClaudeCodeAgent _agent;

    public ActionService(Logger log, SettingsService settings, ClaudeCodeAgent agent)
    {
        _log = log;
        _settings = settings;
        _agent = agent;
    }

    /// <summary>The agent CLI, for the settings window's server list.</summary>
    public ClaudeCodeAgent Agent => _agent;

    /// <summary>Actions enabled in the settings and the agent CLI found.</summary>
    public bool IsAvailable => _settings.Current.Actions.Enabled && _agent.IsInstalled;

    /// <summary>« mcp__Serveur__outil » → « outil » ; un nom sans préfixe reste tel quel.</summary>
    public static string ShortName(string? tool)
    {
        if (string.IsNullOrEmpty(tool)) return "";
        var cut = tool.LastIndexOf("__", StringComparison.Ordinal);
        return cut < 0 ? tool : tool[(cut + 2)..];
    }

    public async Task<ActionProposalResult> ProposeAsync(string instruction, string text, string sessionId, CancellationToken ct)
    {
        var actions = _settings.Current.Actions;
        var prompt = "Instruction : " + instruction + "\n\nNote :\n" + text + "\n\n"
            + "Propose une seule action. Tu peux lire avec les outils autorisés, mais n'écris rien. Outils d'écriture possibles : "
            + string.Join(", ", Tools(actions, write: true)) + ". Réponds par un objet JSON {summary, tool, target, arguments}.";
        var call = new AgentCall(prompt, Tools(actions, write: false), actions.TimeoutSeconds, KnownTools(actions),
            sessionId, Resume: false, JsonSchema: ProposalSchema, Model: actions.Model, Effort: actions.Effort);
        var result = await _agent.RunAsync(call, ct).ConfigureAwait(false);
        if (!result.IsOk) return new(result.Status, null, result.Message);
        var proposal = ParseProposal(result.Text);
        if (proposal is null)
        {
            _log.Warn("Actions : proposition illisible.");
            return new(AgentStatus.Unreadable, null, "Réponse inattendue de l'agent.");
        }
        return new(AgentStatus.Ok, proposal, null);
    }

    public async Task<AgentRunResult> ExecuteAsync(ActionProposal proposal, string sessionId, CancellationToken ct)
    {
        var actions = _settings.Current.Actions;
        var prompt = "Exécute maintenant l'action proposée : " + proposal.Summary
            + (proposal.Tool is null ? "" : "\nOutil : " + proposal.Tool + "\nArguments : " + (proposal.Arguments ?? "{}"));
        var allowed = proposal.Tool is null ? Array.Empty<string>() : new[] { proposal.Tool };
        var call = new AgentCall(prompt, allowed, actions.TimeoutSeconds, KnownTools(actions),
            sessionId, Resume: true, Model: actions.Model, Effort: actions.Effort);
        var result = await _agent.RunAsync(call, ct).ConfigureAwait(false);
        // The tool calls, not the final text, say whether the action happened.
        return result.Evidence switch
        {
            ExecutionEvidence.CompletedFailed => result with { Status = AgentStatus.ToolFailed, Message = "L'outil a échoué : l'action n'a pas été exécutée." },
            ExecutionEvidence.StartedOutcomeUnknown when !result.IsOk && result.HasEffectAtRisk
                => result with { Status = AgentStatus.ToolThrew, Message = "L'action a pu avoir lieu : vérifiez avant de réessayer." },
            _ => result,
        };
    }

    /// <summary>Le premier objet JSON du texte, lu comme une proposition ; null s'il n'y en a pas.</summary>
    internal static ActionProposal? ParseProposal(string text)
    {
        int start = text.IndexOf('{'), end = text.LastIndexOf('}');
        if (start < 0 || end <= start) return null;
        try
        {
            using var doc = JsonDocument.Parse(text[start..(end + 1)]);
            var root = doc.RootElement;
            var summary = ClaudeCodeAgent.Prop(root, "summary");
            if (string.IsNullOrWhiteSpace(summary)) return null;
            var tool = ClaudeCodeAgent.Prop(root, "tool");
            var arguments = root.TryGetProperty("arguments", out var a) && a.ValueKind == JsonValueKind.Object ? a.GetRawText() : null;
            return new ActionProposal(summary, string.IsNullOrWhiteSpace(tool) ? null : tool,
                ClaudeCodeAgent.Prop(root, "target") ?? "", arguments);
        }
        catch (JsonException) { return null; }
    }

    private static List<string> Tools(ActionsSettings actions, bool write)
        => actions.Servers.SelectMany(s => (write ? s.WriteTools : s.ReadTools).Select(t => ClaudeCodeAgent.ToolPrefix(s.Name) + t)).ToList();

    private static List<string> KnownTools(ActionsSettings actions)
        => actions.Servers.SelectMany(s => s.KnownTools.Select(t => t.Name).Concat(s.ReadTools).Concat(s.WriteTools)
            .Select(t => ClaudeCodeAgent.ToolPrefix(s.Name) + t)).Distinct().ToList();
}
