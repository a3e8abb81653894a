/*
 * Records that carry one agent request, its result and MCP server status, with derived checks on
 * the result. AgentRunResult combines its status, tool calls, terminal state, exit code and
 * session flags into an execution verdict, a missing-resume check, an effect-at-risk flag and a
 * proposal-closing decision. A null Calls list is read through ToolCalls as empty, so the
 * tool-call checks never see null.
 */
namespace VoxLocal.Services;

/// <summary>
/// Uma chamada de ferramenta feita pelo agente durante a corrida.
/// </summary>
public sealed record AgentToolCall(
    string Id,
    string Name,
    string ArgumentsJson,
    ToolOutcome Outcome = ToolOutcome.Pending);

/// <summary>
/// Resultado de UMA chamada ao agente.
/// </summary>
public sealed record AgentRunResult(
    AgentStatus Status,
    string Text,
    string? Message = null,
    IReadOnlyList<AgentToolCall>? Calls = null,
    CliTerminal Terminal = CliTerminal.Absent,
    int? ExitCode = null,
    bool SessionStarted = false,
    bool Resumed = false)
{
    public bool IsOk => Status == AgentStatus.Ok;

    /// <summary>
    /// Evidência de execução: qualquer ferramenta bem-sucedida ganha; uma
    /// ainda pendente deixa o resultado incerto; só falhas fecham como falha.
    /// Sem chamadas, CLI ausente ou saída sem sessão limpa conta como não iniciado.
    /// </summary>
    public ExecutionEvidence Evidence
    {
        get
        {
            // Order matters: one succeeded call outranks pending or failed ones, so calls [Failed,
            // Pending, Succeeded] yield CompletedSucceeded.
            if (ToolCalls.Any(c => c.Outcome == ToolOutcome.Succeeded)) return ExecutionEvidence.CompletedSucceeded;
            if (ToolCalls.Any(c => c.Outcome == ToolOutcome.Pending)) return ExecutionEvidence.StartedOutcomeUnknown;
            // Reached only when no call succeeded or is pending, so any remaining call settles the
            // run as failed.
            if (ToolCalls.Count > 0) return ExecutionEvidence.CompletedFailed;

            if (Status is AgentStatus.NotInstalled or AgentStatus.NoServerList) return ExecutionEvidence.NotStarted;

            // An exit code means the process ended; without a started session or a clean terminal,
            // no work is assumed. Example: ExitCode 1, SessionStarted true, Terminal Absent gives
            // NotStarted.
            if (ExitCode is not null && (!SessionStarted || Terminal != CliTerminal.Clean))
            {
                return ExecutionEvidence.NotStarted;
            }

            // With no exit code, or a clean exit after the session started, work may have
            // happened.
            return ExecutionEvidence.StartedOutcomeUnknown;
        }
    }

    /// <summary>
    /// Retomada pedida, mas o CLI saiu de forma limpa sem sessão, sem
    /// ferramentas e sem texto: a sessão a retomar não existe.
    /// </summary>
    public bool IsResumeMissing => Resumed && !SessionStarted
                                               && ExitCode is not null && Terminal == CliTerminal.Clean
                                               && ToolCalls.Count == 0 && Text.Length == 0;

    /// <summary>
    /// Alguma chamada de ferramenta que não falhou pode ter deixado efeito.
    /// </summary>
    public bool HasEffectAtRisk => ToolCalls.Any(c => c.Outcome != ToolOutcome.Failed);

    /// <summary>
    /// Only these three statuses close; any other status leaves the proposal open, whatever the
    /// tool calls show.
    /// </summary>
    public bool ClosesProposal => Status is AgentStatus.Ok or AgentStatus.NotInstalled or AgentStatus.NoServerList;

    public IReadOnlyList<AgentToolCall> ToolCalls => Calls ?? Array.Empty<AgentToolCall>();

    /// <summary>
    /// Gives empty text, no calls, Terminal Absent and a null ExitCode, so Evidence is NotStarted
    /// for NotInstalled or NoServerList and StartedOutcomeUnknown for any other status.
    /// </summary>
    public static AgentRunResult Fail(AgentStatus status, string message) => new(status, "", message);
}

/// <summary>
/// Uma chamada ao agente: prompt, ferramentas MCP permitidas e opções da sessão.
/// </summary>
public sealed record AgentCall(
    string Prompt,
    IReadOnlyCollection<string> AllowedMcpTools,
    int TimeoutSeconds,
    IReadOnlyCollection<string>? KnownMcpTools = null,
    string? SessionId = null,
    bool Resume = false,
    string? JsonSchema = null,
    string? DiscoveryServer = null,
    string? Model = null,
    string? Effort = null);

/// <summary>
/// Estado de um servidor MCP.
/// </summary>
public sealed record McpServerStatus(string Name, string State, bool IsUsable, string? Hint);
