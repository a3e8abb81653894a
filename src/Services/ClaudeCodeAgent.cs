/*
 * Runs the Claude Code command-line tool as a child process, one prompt per call, limits each run
 * to an explicit set of MCP tools, and audits the JSON stream the tool writes back. The executable
 * lookup is cached under _gate. ListServersAsync runs "mcp list" and caches the parsed servers,
 * and RunCoreAsync refuses to run while that cache is empty. BuildInvocation turns a call plus the
 * server names into allow and deny arguments and an expected-tool set. RunProcessAsync feeds the
 * prompt on stdin, reads stdout and stderr in parallel against one shared character budget and a
 * deadline, and kills the process tree on any path that does not end in a normal exit. ReadStream
 * then parses stdout line by line, abandons the run if the init message or an assistant tool call
 * names a tool outside the expected set, and pairs tool results with calls by id.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VoxLocal.Services;

/// <summary>
/// Exécution de l'agent : <c>claude -p</c> en sous-processus, sortie stream-json,
/// allowlist par appel.
///
/// Flags : -p --output-format stream-json --verbose [--model] [--effort]
/// [--json-schema] --allowedTools &lt;chargeur + autorisés&gt;
/// --disallowedTools &lt;outils natifs + serveurs et outils non retenus&gt; [--resume | --session-id]
/// </summary>
public sealed class ClaudeCodeAgent
{
    private readonly Logger _log;
    /// <summary>
    /// Cached lookup result. _searched marks that Locate has already run, so later reads return the
    /// cache until Rescan clears it. _loggedFound remembers the last logged outcome.
    /// </summary>
    private string? _executable;
    private bool _searched;
    private bool? _loggedFound;

    /// <summary>Outils natifs de Claude Code toujours refusés à l'agent.</summary>
    private static readonly string[] DeniedTools =
    [
        // Exécution et filesystem
        "Bash", "BashOutput", "KillShell", "PowerShell",
        "Write", "Edit", "MultiEdit", "NotebookEdit", "Read", "Glob", "Grep",
        "WebFetch", "WebSearch",
        // Sous-agents ET leurs commandes d'inspection
        "Task", "Agent", "TaskOutput", "TaskStop", "SendMessage", "SendUserMessage",
        "Workflow", "Skill", "SlashCommand", "Artifact", "DesignSync",
        // Infrastructure de la plateforme
        "CronCreate", "CronDelete", "CronList", "ScheduleWakeup", "RemoteTrigger",
        "PushNotification", "Monitor", "EnterWorktree", "ExitWorktree",
        "EnterPlanMode", "ExitPlanMode", "TodoWrite", "ReportFindings",
        // Ressources MCP natives et serveur VoxLocal propre
        "ListMcpResourcesTool", "ReadMcpResourceTool", "ReadMcpResourceDirTool",
        "mcp__voxlocal"
    ];

    /// <summary>Format d'un nom d'outil MCP Claude Code : <c>mcp__&lt;serveur&gt;__&lt;outil&gt;</c>.
    /// Le nom de serveur peut contenir un tiret (« airtable-test ») ; les outils du serveur
    /// VoxLocal sont écartés par <see cref="IsAllowableMcpTool"/>.</summary>
    private static readonly Regex McpToolPattern = new(
        @"^mcp__[A-Za-z0-9_.-]+__[A-Za-z0-9_.-]+$",
        RegexOptions.Compiled);

    /// <summary>
    /// Nom de serveur MCP vers le préfixe d'outil affiché par Claude Code. Les caractères
    /// acceptés par Claude Code (<c>/^[a-zA-Z0-9_-]{1,64}$/</c> pour les noms normalisés) sont
    /// gardés tels quels, le reste est remplacé par « _ » : « Wigle.net » donne bien
    /// « mcp__Wigle_net__ ». Toute jointure doit passer par cette fonction — ne jamais
    /// reconstruire un préfixe autrement.
    /// </summary>
    public static string ServerToken(string server)
    {
        // Each ASCII letter, digit, '-' or '_' is kept and every other character becomes '_', so
        // "Wigle.net" yields "mcp__Wigle_net" with no trailing separator; ToolPrefix adds the
        // "__". BuildInvocation compares these tokens directly with the ones ServerTokenOfTool
        // cuts from full tool names, so both must have the same form.
        var sb = new StringBuilder("mcp__");
        foreach (var c in server)
            sb.Append(char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
        return sb.ToString();
    }

    /// <summary>Préfixe qui protège un outil d'un serveur — « mcp__Brave_API__ » pour
    /// « Brave_API ».</summary>
    public static string ToolPrefix(string server) => ServerToken(server) + "__";

    /// <summary>
    /// Jeton du serveur d'un outil MCP — « mcp__Airtable_test__list_bases » →
    /// « mcp__Airtable_test » ; null hors sélecteur (ToolSearch, StructuredOutput).
    /// </summary>
    private static string? ServerTokenOfTool(string tool)
    {
        // Names without the "mcp__" start, such as ToolSearch or StructuredOutput, have no server
        // part.
        if (!tool.StartsWith("mcp__", StringComparison.Ordinal)) return null;
        // Searches for the next "__" after the five-character prefix. For
        // "mcp__Airtable_test__list_bases" it is found at index 18, so the slice is
        // "mcp__Airtable_test", the same form ServerToken produces. A name with no second
        // separator yields null.
        var fin = tool.IndexOf("__", "mcp__".Length, StringComparison.Ordinal);
        return fin is < 0 ? null : tool[..fin];
    }

    /// <summary>
    /// Outil MCP admissible dans l'allowlist : format <c>mcp__&lt;serveur&gt;__&lt;outil&gt;</c>,
    /// jamais un outil du serveur VoxLocal propre.
    /// </summary>
    public static bool IsAllowableMcpTool(string name)
    {
        // Requires the full three-part shape, so a bare server token such as "mcp__Brave_API" or a
        // built-in name fails the pattern. The ordinal, case-sensitive prefix check then drops
        // tools of the voxlocal server. A null name returns false instead of throwing.
        return name is not null && McpToolPattern.IsMatch(name) && !name.StartsWith("mcp__voxlocal__", StringComparison.Ordinal);
    }

    /// <summary>
    /// Guards the executable cache and the assignment of _knownServers.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Last non-empty server list from ListServersAsync. It is swapped as a whole list rather than
    /// edited in place.
    /// </summary>
    private IReadOnlyList<McpServerStatus> _knownServers = Array.Empty<McpServerStatus>();

    /// <summary>Sélecteur de schémas de Claude Code, toujours autorisé.</summary>
    public const string SchemaLoader = "ToolSearch";
    /// <summary>
    /// Added to the expected set only when the call sends a JSON schema, so this tool showing up in
    /// a run without a schema blocks the run.
    /// </summary>
    public const string StructuredOutputTool = "StructuredOutput";

    /// <summary>
    /// Plafond cumulé des caractères lus sur stdout et stderr d'un appel — 16 Mi caractères
    /// UTF-16.
    /// </summary>
    internal const int MaxOutputChars = 16 * 1024 * 1024;

    /// <summary>Budget partagé par les deux voies d'un appel, initialisé à <see cref="MaxOutputChars"/>.</summary>
    internal sealed class OutputBudget(int maxCaracteres)
    {
        /// <summary>
        /// Remaining characters. The counter only ever decreases, so once it goes negative every
        /// later TryConsume from either stream also fails. With 10 left, a read of 8 leaves 2 and
        /// succeeds; a following read of 5 leaves -3 and fails.
        /// </summary>
        private int _restant = maxCaracteres;

        /// <summary>
        /// Retranche les caractères émis et signale l'épuisement dès que le compteur passe sous
        /// zéro. La soustraction est atomique : deux voies ne peuvent pas se libérer
        /// mutuellement après un dépassement provisoire.
        /// </summary>
        public bool TryConsume(int compte) => Interlocked.Add(ref _restant, -compte) >= 0;
    }
    /// <summary>Processus agent en cours, par identifiant — tués à la fermeture.</summary>
    internal static readonly ConcurrentDictionary<int, Process> LiveProcesses = new();

    public ClaudeCodeAgent(Logger log) => _log = log;

    /// <summary>Chemin du binaire, null si Claude Code n'est pas installé.</summary>
    public string? Executable
    {
        get
        {
            // The check and the search run under one lock, so concurrent first reads perform a
            // single Locate and log at most once.
            lock (_gate)
            {
                if (_searched) return _executable;
                _searched = true;
                _executable = Locate();
                var estTrouve = _executable is not null;
                // Logs only when the found/not-found state differs from the last logged one. The
                // first search always logs because _loggedFound starts as null.
                if (_loggedFound != estTrouve)
                {
                    _loggedFound = estTrouve;
                    _log.Info(estTrouve
                        ? "Actions : Claude Code détecté."
                        : "Actions : Claude Code introuvable (ni PATH, ni npm global).");
                }
                return _executable;
            }
        }
    }

    /// <summary>
    /// The first read triggers the filesystem search.
    /// </summary>
    public bool IsInstalled => Executable is not null;

    /// <summary>Relance la recherche ; utile après une installation faite en cours de session.</summary>
    public void Rescan()
    {
        // Clears only the flag and the path, so the next read of Executable searches again.
        // _loggedFound is kept, so an unchanged outcome is not logged a second time.
        lock (_gate) { _searched = false; _executable = null; }
    }

    private static string? Locate()
    {
        // Installation npm globale de Claude Code d'abord, puis le PATH du processus.
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Returns the first candidate that exists on disk, so the npm global folder wins over any
        // PATH entry.
        foreach (var candidate in LocateCandidates(appData, path))
        {
            try { if (File.Exists(candidate)) return candidate; } catch { /* lecteur absent */ }
        }
        return null;
    }

    /// <summary>Candidats de la localisation, dans l'ordre de recherche.</summary>
    internal static IReadOnlyList<string> LocateCandidates(string? appData, string? path)
    {
        // With appData "A" and PATH "C:\bin; ;D:\tools" the list is A\npm\claude.cmd,
        // A\npm\claude.exe, C:\bin\claude.cmd, C:\bin\claude.exe, D:\tools\claude.cmd,
        // D:\tools\claude.exe. The blank middle entry is skipped, and in each folder .cmd comes
        // before .exe.
        var candidates = new List<string>();
        if (!string.IsNullOrEmpty(appData))
        {
            candidates.Add(Path.Combine(appData, "npm", "claude.cmd"));
            candidates.Add(Path.Combine(appData, "npm", "claude.exe"));
        }
        // A null PATH is treated as empty and adds no candidates; only ';' separates entries.
        foreach (var dir in (path ?? "").Split(';'))
        {
            var d = dir.Trim();
            if (d.Length == 0) continue;
            candidates.Add(Path.Combine(d, "claude.cmd"));
            candidates.Add(Path.Combine(d, "claude.exe"));
        }
        return candidates;
    }

    /// <summary>Répertoire de travail neutre de l'agent — jamais le répertoire courant.</summary>
    public static string WorkingDirectory
    {
        get
        {
            // Creating the folder on every read does nothing when it already exists, and it
            // guarantees the child process gets an existing working directory.
            var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "VoxLocalData", "agent");
            Directory.CreateDirectory(d);
            return d;
        }
    }

    /// <summary>
    /// <c>claude mcp list</c> : état effectif des connecteurs. Claude Code vérifie chaque
    /// serveur (poignée de main + liste d'outils) avant de répondre. Timeout explicable,
    /// jamais gelé.
    /// </summary>
    public async Task<IReadOnlyList<McpServerStatus>> ListServersAsync(CancellationToken ct)
    {
        // Without an executable the list is empty, which RunCoreAsync treats as a refusal.
        if (Executable is null) return Array.Empty<McpServerStatus>();

        // Only stdout is parsed and the exit code is only logged. On overflow stdout comes back
        // empty, so no servers are found. The 45 seconds leave time for the tool to contact each
        // server before it answers.
        var (code, stdout, _, _) = await RunProcessAsync(
            ["mcp", "list"], stdin: null, timeout: TimeSpan.FromSeconds(45), ct).ConfigureAwait(false);

        var result = new List<McpServerStatus>();
        foreach (var raw in stdout.Split('\n'))
        {
            var line = raw.Trim();
            // Le CLI écrit « nom: URL - État », parfois suivi d'une note placée entre parenthèses
            // (« ✓ Connected (will reconnect on call) ») : la présence de la sigle détermine
            // l'utilisabilité, le reste est conservé pour éclairer la raison. Un trait d'union
            // dans l'URL n'est pas un séparateur — seul le dernier (avant l'état) l'est.
            var idx = line.LastIndexOf(" - ", StringComparison.Ordinal);
            // For "Airtable-test: node server.js - ✗ Failed to connect", colon is the first ": "
            // and idx is the last " - ", so name is "Airtable-test" and state is "✗ Failed to
            // connect". That gives the label "Échec de connexion" and the generic advice. Lines
            // missing either marker, or with the colon after the last " - ", are skipped.
            var colon = line.IndexOf(": ", StringComparison.Ordinal);
            if (idx <= 0 || colon <= 0 || colon > idx) continue;
            var name = line[..colon].Trim();
            // « voxlocal » est notre propre serveur, hors périmètre.
            if (name.Length == 0 || name.Equals("voxlocal", StringComparison.OrdinalIgnoreCase)) continue;
            // idx + 3 skips the " - " separator itself.
            var state = line[(idx + 3)..].Trim();
            // Usability rests only on the word Connected appearing anywhere in the state, ignoring
            // case.
            var connected = state.Contains("Connected", StringComparison.OrdinalIgnoreCase);
            result.Add(new McpServerStatus(name, StateLabel(state), connected, Advice(state, name)));
        }

        _log.Info($"Actions : {result.Count} serveur(s) vu(s) par Claude Code, {result.Count(s => s.IsUsable)} utilisable(s). (code {code})");
        // An empty result keeps the previously cached list instead of clearing it.
        if (result.Count > 0)
            lock (_gate) _knownServers = result;
        return result;
    }

    /// <summary>
    /// Checks run in order, so a state containing Connected plus another keyword is labelled
    /// Connected. Unrecognised states are returned unchanged.
    /// </summary>
    internal static string StateLabel(string state)
    {
        if (state.Contains("Connected", StringComparison.OrdinalIgnoreCase)) return "Connecté";
        if (state.Contains("Needs authentication", StringComparison.OrdinalIgnoreCase)) return "Authentification requise";
        if (state.Contains("Pending approval", StringComparison.OrdinalIgnoreCase)) return "En attente d'approbation";
        if (state.Contains("Failed", StringComparison.OrdinalIgnoreCase)) return "Échec de connexion";
        return state;                                     // on montre l'état brut plutôt que de le cacher
    }
    /// <summary>
    /// Uses the same keywords as StateLabel, but Connected is tested last here. A state mentioning
    /// both authentication and Connected therefore still gets the login hint, and only a plainly
    /// connected server gets null.
    /// </summary>
    internal static string? Advice(string state, string name)
    {
        if (state.Contains("Needs authentication", StringComparison.OrdinalIgnoreCase))
            return "Ouvrez un terminal et lancez :  claude mcp login \"" + name + "\"";
        if (state.Contains("Pending approval", StringComparison.OrdinalIgnoreCase))
            return "Lancez « claude » dans un terminal, puis approuvez ce serveur quand il vous le demande.";
        if (!state.Contains("Connected", StringComparison.OrdinalIgnoreCase))
            return "Vérifiez ce serveur dans Claude Code.";
        return null;
    }

    /// <summary>
    /// Appel agent interne. <c>Task.WhenAll</c> sur stdout et stderr impose leur
    /// lecture parallèle ; le rapatriement séquentiel peut bloquer tous les processus.
    /// Validation d'intégrité :
    /// - message init : tout outil Claude natif ou non attendu ⇒ fail-closed ;
    /// - chaque appel d'outil d'un tour d'assistant hors allowlist du tour ⇒ fail-closed.
    /// </summary>
    public async Task<AgentRunResult> RunAsync(AgentCall call, CancellationToken ct)
    {
        var resultat = await RunCoreAsync(call, ct).ConfigureAwait(false);
        // Every result, including early failures built by Fail, reports the Resume flag of the
        // call that produced it.
        return resultat.Resumed != call.Resume ? resultat with { Resumed = call.Resume } : resultat;
    }

    private async Task<AgentRunResult> RunCoreAsync(AgentCall call, CancellationToken ct)
    {
        if (Executable is null)
            return AgentRunResult.Fail(AgentStatus.NotInstalled, "Claude Code n'est pas installé sur cette machine.");

        // Sans liste, aucun appel d'outil ne passe : ce cas doit rester exceptionnel.
        // A list command that times out or fails to start leaves the list empty, which the check
        // below refuses like every other failure.
        if (_knownServers.Count == 0)
        {
            try { await ListServersAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return AgentRunResult.Fail(AgentStatus.Cancelled, "Action annulée."); }
            catch (Exception ex) { _log.Warn("Actions : relevé des serveurs impossible.", ex); }
        }

        // The second check after the refresh makes the refusal fail-closed. With no server list,
        // servers not chosen for this call could not be denied by name.
        if (_knownServers.Count == 0)
        {
            // Sans liste, un outil MCP natif inconnu ne pourrait pas être interdit par nom :
            // on refuse l'appel (« liste manquante ⇒ refus »).
            _log.Warn("Actions : relevé des serveurs indisponible — appel refusé.");
            return AgentRunResult.Fail(AgentStatus.NoServerList,
                "Impossible de lire la liste des connecteurs de Claude Code. Réessayez, ou cliquez sur « Actualiser » dans les paramètres.");
        }

        // Only server names are passed on; a server's connection state does not change whether it
        // is denied.
        var plan = BuildInvocation(call, _knownServers.Select(s => s.Name).ToList());
        // Measured before the process starts; the value is only logged.
        var started = DateTime.UtcNow;

        _log.Info($"Actions : appel à l'agent ({plan.AllowedCount} outil(s) autorisé(s), " +
                  $"{plan.DeniedServerCount} serveur(s) et {plan.DeniedToolCount} outil(s) refusé(s)" +
                  (call.Resume ? ", reprise de session)." : ")."));

        try
        {
            // The timeout is clamped to 20–600 seconds, so a request of 5 runs with 20 and one of
            // 900 runs with 600.
            var (code, stdout, stderr, overflow) = await RunProcessAsync(
                plan.Args, call.Prompt, TimeSpan.FromSeconds(Math.Clamp(call.TimeoutSeconds, 20, 600)), ct).ConfigureAwait(false);
            // Checked before any parsing: on overflow the process tree has already been killed and
            // both streams were discarded.
            if (overflow)
            {
                // MaxOutputChars / 1048576 prints 16.
                _log.Warn($"Actions : sortie de l'agent trop volumineuse (plafond {MaxOutputChars/1048576} Mo cumulés) — arbre tué.");
                return AgentRunResult.Fail(AgentStatus.Unreadable, "Sortie de l'agent trop volumineuse.");
            }
            var elapsed = (DateTime.UtcNow - started).TotalSeconds;

            // The stream is audited against plan.Expected, which BuildInvocation derived from the
            // same filtered list it put on the command line.
            var parsed = ReadStream(stdout, plan.Expected);
            // A block discards all text and calls, whatever the exit code.
            if (parsed.Blocked is not null)
            {
                _log.Warn("Actions : appel ABANDONNÉ — " + parsed.Blocked + ".");
                return AgentRunResult.Fail(AgentStatus.Blocked, BlockedMessage(parsed.BlockedBy));
            }
            // Ignored results are only logged and do not change the status.
            if (parsed.IgnoredResults > 0)
                _log.Warn($"Actions : {parsed.IgnoredResults} résultat(s) d'outil écarté(s) " +
                          "— identifiant inconnu ou appel déjà résolu.");

            // A run is Ok only with a non-failed terminal, exit code 0 and some text; the rules
            // are in TerminalStatus.
            var statut = TerminalStatus(parsed.Terminal, code, parsed.Text.Length > 0);
            if (statut is not AgentStatus.Ok)
            {
                _log.Warn($"Actions : terminaison anormale (terminal {parsed.Terminal}, code {code}, " +
                          $"{elapsed:F1} s, {parsed.Calls.Count} appel(s) d'outil, {stderr.Length} caractère(s) sur la sortie d'erreur).");
                // Abnormal results still carry the partial text, the calls and the terminal, so
                // callers can see what happened.
                return new AgentRunResult(statut, parsed.Text,
                    statut is AgentStatus.Unreadable ? "Réponse inattendue de l'agent." : "L'agent s'est terminé en erreur.",
                    parsed.Calls, parsed.Terminal, code, parsed.SawInit);
            }

            _log.Info($"Actions : appel terminé en {elapsed:F1} s " +
                      $"({parsed.Turns} tour(s), {parsed.Calls.Count} appel(s) d'outil, " +
                      $"{parsed.Text.Length} caractères rendus).");
            return new AgentRunResult(AgentStatus.Ok, parsed.Text, null, parsed.Calls, parsed.Terminal, code, parsed.SawInit);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached when the cancellation did not come from the caller's token, which means the
            // linked deadline in RunProcessAsync fired.
            _log.Warn("Actions : délai dépassé, processus arrêté.");
            return AgentRunResult.Fail(AgentStatus.TimedOut, "L'agent n'a pas répondu dans le délai imparti.");
        }
        catch (OperationCanceledException) { return AgentRunResult.Fail(AgentStatus.Cancelled, "Action annulée."); }
        catch (Exception ex)
        {
            // Any other exception, such as a failure to start the process, becomes a generic
            // Failed result with the details only in the log.
            _log.Error("Actions : échec inattendu de l'appel à l'agent", ex);
            return AgentRunResult.Fail(AgentStatus.Failed, "Action impossible — voir le journal.");
        }
    }

    /// <summary>
    /// Construction des arguments d'appel : outils MCP autorisés par leur
    /// nom exact, outils natifs refusés, serveurs connus non retenus et leurs outils nommés
    /// refusés, puis reprise ou identifiant de session.
    /// </summary>
    public static AgentInvocation BuildInvocation(AgentCall call, IReadOnlyList<string> serverNames)
    {
        // L'outil VoxLocal natif ne passe jamais, même nommé par l'analyse.
        var allowed = call.AllowedMcpTools.Where(IsAllowableMcpTool).Distinct(StringComparer.Ordinal).ToList();
        // Example: allowed tools ["mcp__Brave_API__search", "mcp__voxlocal__x",
        // "mcp__Brave_API__search"] are filtered and de-duplicated to ["mcp__Brave_API__search"],
        // so usedServers is {"mcp__Brave_API"}. With known servers Brave_API and Wigle.net,
        // deniedServers becomes ["mcp__Wigle_net"].
        var allowedSet = new HashSet<string>(allowed, StringComparer.Ordinal);
        // ServerTokenOfTool returns the same token form as ServerToken. A server with any allowed
        // tool, and the discovery server, therefore never lands in the server deny list.
        var usedServers = allowed.Select(ServerTokenOfTool).Where(t => t is not null).ToHashSet()!;
        // Le serveur de la découverte appartient à l'allowlist : il reste accessible même
        // si ses outils n'ont pas (encore) de descriptif sémantique.
        if (!string.IsNullOrEmpty(call.DiscoveryServer))
            usedServers.Add(ServerToken(call.DiscoveryServer));
        // Un serveur découvert dynamiquement ne peut pas être deviné au lancement : tous les
        // serveurs connus non retenus sont exclus de manière fermée. Le sélecteur
        // ToolSearch peut charger leurs schémas, mais l'agent ne peut pas exécuter d'outil
        // hors allowlist.
        var deniedServers = serverNames.Select(ServerToken).Where(t => !usedServers.Contains(t)).Distinct(StringComparer.Ordinal).ToList();
        // Les outils des serveurs non retenus sont aussi interdits par leur nom
        // complet : même schéma rechargé après eviction, jamais d'exécution.
        var deniedSet = new HashSet<string>(deniedServers, StringComparer.Ordinal);
        // Known tools that pass IsAllowableMcpTool but were not allowed are denied one by one,
        // except those whose whole server is already denied. Continuing the example,
        // "mcp__Brave_API__news" is denied by name, while "mcp__Wigle_net__lookup" is already
        // covered by "mcp__Wigle_net". A null KnownMcpTools denies nothing by name.
        var deniedTools = (call.KnownMcpTools ?? Array.Empty<string>())
            .Where(IsAllowableMcpTool).Where(t => !allowedSet.Contains(t))
            .Where(t => { var s = ServerTokenOfTool(t); return s is null || !deniedSet.Contains(s); })
            .Distinct(StringComparer.Ordinal).ToList();

        // The prompt is not an argument; RunProcessAsync writes it to stdin.
        var args = new List<string>
        {
            "-p",
            "--output-format", "stream-json", "--verbose",
            // Claude Code exige --verbose pour stream-json + --print et rejette tout autre
            // format. Le flux réel reste borné par ReadBoundedAsync et le lecteur ignore les
            // lignes non-object ; un seul prompt est transmis, donc volume borné en principe.
        };
        // Each optional flag is added only when its value is non-empty.
        if (!string.IsNullOrEmpty(call.Model)) { args.Add("--model"); args.Add(call.Model); }
        if (!string.IsNullOrEmpty(call.Effort)) { args.Add("--effort"); args.Add(call.Effort); }
        if (!string.IsNullOrEmpty(call.JsonSchema)) { args.Add("--json-schema"); args.Add(call.JsonSchema!); }
        args.Add("--allowedTools");
        // ToolSearch always comes first in the allowed list, ahead of the filtered MCP names.
        args.Add(SchemaLoader);
        args.AddRange(allowed);
        // Le sélecteur ToolSearch reste hors de la liste refusée. Les outils des serveurs
        // non autorisés y sont inscrits, par serveur puis par nom complet.
        args.Add("--disallowedTools");
        // The deny list combines, in order, the fixed built-in names, the server tokens not chosen
        // for this call, and the tools denied individually.
        args.AddRange(DeniedTools);
        args.AddRange(deniedServers);
        args.AddRange(deniedTools);

        // Session : --resume (jamais --continue) reprend par identifiant stable, dans le cwd
        // neutre ; sinon l'appel porte son identifiant propre.
        if (call.SessionId is not null)
        {
            // Resume matters only when a session id is given; without an id no session flag is
            // sent at all.
            args.Add(call.Resume ? "--resume" : "--session-id");
            args.Add(call.SessionId);
        }

        // Le chargeur existe toujours, le gabarit seulement avec un schéma de sortie.
        var expected = new HashSet<string>(allowed, StringComparer.Ordinal) { SchemaLoader };
        // In the example, expected is {"mcp__Brave_API__search", "ToolSearch"}, and it also gains
        // StructuredOutput when a schema is sent.
        if (!string.IsNullOrEmpty(call.JsonSchema))
            expected.Add(StructuredOutputTool);
        return new AgentInvocation(args, expected, allowed.Count, deniedServers.Count, deniedTools.Count);
    }

    /// <summary>Message présenté selon l'origine de l'abandon d'un appel.</summary>
    internal static string BlockedMessage(BlockOrigin origin) => origin == BlockOrigin.Invocation
        ? "Un outil inattendu a été appelé — le résultat est écarté ; l'opération a pu avoir lieu."
        : "Action annulée par sécurité : l'agent a exposé ou appelé un outil inattendu.";

    /// <summary>Statut d'un appel d'après le terminal du flux, le code de sortie et le texte rendu.</summary>
    internal static AgentStatus TerminalStatus(CliTerminal terminal, int exitCode, bool hasText)
    {
        // A failed terminal or any non-zero exit code gives Failed regardless of text. With exit
        // code 0, an Absent or Unknown terminal still gives Ok when text was produced, and no text
        // gives Unreadable.
        if (terminal == CliTerminal.Failed || exitCode != 0) return AgentStatus.Failed;
        return hasText ? AgentStatus.Ok : AgentStatus.Unreadable;
    }

    /// <summary>
    /// Arguments d'un appel avec leur liste d'autorisations de référence. <c>DeniedServerCount</c>
    /// compte les serveurs encapsulés (inatteignables) ; <c>DeniedToolCount</c> compte les
    /// outils refusés par leur nom complet.
    /// </summary>
    public sealed record AgentInvocation(
        IReadOnlyList<string> Args, HashSet<string> Expected, int AllowedCount,
        int DeniedServerCount, int DeniedToolCount);

    /// <summary>Motif de l'abandon d'un appel — conditionne le message, pas le fil lui-même.</summary>
    public enum BlockOrigin { None, Receipt, Invocation }

    /// <summary>
    /// Dépouillement du flux envoyé par Claude Code. Seuls les évènements utiles
    /// sont lus : message init, appels et retours d'outil, résultat final. Toute autre
    /// forme est ignorée sans erreur.
    /// </summary>
    /// <param name="Blocked">Non nul ⇒ appel abandonné (intégrité compromise).</param>
    /// <param name="SawInit">Le message init de contrôle de plateforme a été lu.</param>
    public sealed record StreamResult(string Text, int Turns, string? Blocked, IReadOnlyList<AgentToolCall> Calls,
        BlockOrigin BlockedBy = BlockOrigin.None, CliTerminal Terminal = CliTerminal.Absent,
        int IgnoredResults = 0, bool SawInit = false);

    /// <summary>
    /// Reads every line to the end rather than stopping at the first result event, so later lines
    /// are still audited. The first integrity breach returns at once with empty text and no calls.
    /// </summary>
    public static StreamResult ReadStream(string stdout, HashSet<string> expected)
    {
        var text = new StringBuilder();
        var calls = new List<AgentToolCall>();
        var callsById = new Dictionary<string, int>(StringComparer.Ordinal);
        var turns = 0;
        var ignoredResults = 0;
        var terminal = CliTerminal.Absent;
        var sawInit = false;

        // Splitting on '\n' and then trimming also removes the '\r' of CRLF line endings.
        foreach (var raw in stdout.Split('\n'))
        {
            var line = raw.Trim();
            // Only lines that begin with '{' after trimming are parsed; plain-text output is
            // skipped.
            if (line.Length == 0 || line[0] != '{') continue;

            JsonElement root;
            // Clone detaches the element from the document so it survives the disposal of doc.
            // Lines that are not valid JSON are skipped.
            try { using var doc = JsonDocument.Parse(line); root = doc.RootElement.Clone(); }
            catch (JsonException) { continue; }

            var type = Prop(root, "type");

            if (type == "system" && Prop(root, "subtype") == "init")
            {
                sawInit = true;
                // Contrôle de plateforme : tout outil exposé par le reçu init hors
                // allowlist du tour suffit à refuser l'appel.
                var fake = VerifyReceipt(root, expected);
                // Any init tool outside expected blocks the run, including built-in tools and MCP
                // tools of servers this call did not allow.
                if (fake is not null)
                    return new StreamResult("", 0, "le reçu init exposait « " + fake + " »",
                        Array.Empty<AgentToolCall>(), BlockOrigin.Receipt, SawInit: true);
                continue;
            }

            if (type == "assistant")
            {
                // Preuve de non-réencapsulation : chaque tour d'assistant ne peut porter que
                // des appels dont tous les noms sont attendus. Chaque appel porte son
                // propre identifiant, même au sein d'un message, pour apparier les retours.
                foreach (var call in ToolCalls(root))
                {
                    // The check comes before recording, so a call outside the set is never added
                    // to calls.
                    if (!expected.Contains(call.Name))
                        return new StreamResult("", 0, "l'agent a appelé « " + call.Name + " », hors de l'allowlist du tour",
                            Array.Empty<AgentToolCall>(), BlockOrigin.Invocation);
                    // A call without an id is still checked and recorded, but no result can ever
                    // be matched to it. With a duplicate id, TryAdd keeps the index of the first
                    // call.
                    if (call.Id.Length > 0) callsById.TryAdd(call.Id, calls.Count);
                    calls.Add(call);
                }
                continue;
            }

            if (type == "user")
            {
                // Retours d'outil, appariés par identifiant d'appel.
                foreach (var (id, isError) in ToolResults(root))
                {
                    // A result is counted as ignored when its id was never seen or its call is
                    // already resolved. Of two results with the same id, the first sets Success or
                    // Failed and the second is ignored.
                    if (!callsById.TryGetValue(id, out var index) || calls[index].Outcome is not ToolOutcome.Pending)
                    { ignoredResults++; continue; }     // résultat inconnu ou appel déjà résolu
                    // Records are immutable, so the list slot is replaced with an updated copy.
                    calls[index] = calls[index] with { Outcome = isError ? ToolOutcome.Failed : ToolOutcome.Succeeded };
                }
                continue;
            }

            if (type == "result")
            {
                // num_turns is kept only when it is a positive 32-bit integer; otherwise turns
                // becomes 0. A later result event overwrites both turns and terminal.
                turns = root.TryGetProperty("num_turns", out var n) && n.ValueKind == JsonValueKind.Number && n.TryGetInt32(out var tn) && tn > 0 ? tn : 0;
                terminal = ReadTerminal(root);
                var r = Prop(root, "result");
                // Text from every result event with a non-empty result string is appended in
                // order, then trimmed once at the end.
                if (r is { Length: > 0 }) text.Append(r);
            }
        }

        // Jamais d'arrêt au premier « result », uniquement après le flux
        // complet — la fermeture du flux a déjà été attendue par ReadBoundedAsync.
        return new StreamResult(text.ToString().Trim(), turns, null, calls, Terminal: terminal,
            IgnoredResults: ignoredResults, SawInit: sawInit);
    }

    /// <summary>
    /// Outil du message init absent de l'allowlist du tour ; null si rien à signaler.
    /// Même liste blanche que les appels d'outil plus le chargeur et, avec un schéma de sortie,
    /// le gabarit structuré.
    /// </summary>
    private static string? VerifyReceipt(JsonElement init, HashSet<string> expected)
    {
        // A missing or non-array tools property reports nothing, so an init message without a tool
        // list passes.
        if (!init.TryGetProperty("tools", out var tools) || tools.ValueKind != JsonValueKind.Array)
            return null;
        foreach (var t in tools.EnumerateArray())
        {
            if (t.ValueKind != JsonValueKind.String) continue;
            var nom = t.GetString();
            // Returns the first unexpected name in array order; non-string entries were skipped
            // above.
            if (nom is not null && !expected.Contains(nom)) return nom;
        }
        return null;
    }

    /// <summary>Terminal du tour : success/error, ou is_error positif — absent et
    /// inconnu restent distincts.</summary>
    private static CliTerminal ReadTerminal(JsonElement root)
    {
        // is_error true takes precedence over subtype, so a "success" subtype with is_error true
        // is Failed.
        if (root.TryGetProperty("is_error", out var e) && e.ValueKind == JsonValueKind.True)
            return CliTerminal.Failed;
        // A missing or non-string subtype gives Unknown, which stays distinct from Absent (no
        // result event seen at all). Any subtype string other than "success" gives Failed.
        return Prop(root, "subtype") switch
        {
            "success" => CliTerminal.Clean,
            null => CliTerminal.Unknown,
            _ => CliTerminal.Failed,
        };
    }

    private async Task<(int Code, string Stdout, string Stderr, bool Overflow)> RunProcessAsync(
        IReadOnlyList<string> args, string? stdin, TimeSpan timeout, CancellationToken ct)
    {
        // Both callers check Executable before getting here, so it is taken as non-null.
        var exe = Executable!;
        // .cmd and .bat files are launched through the interpreter named by ComSpec, or cmd.exe
        // when that variable is unset, with /c followed by the script path.
        var isCmd = exe.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase)
                    || exe.EndsWith(".bat", StringComparison.OrdinalIgnoreCase);

        var psi = new ProcessStartInfo
        {
            FileName = isCmd ? (Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe") : exe,
            WorkingDirectory = WorkingDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = new UTF8Encoding(false),
            StandardErrorEncoding = new UTF8Encoding(false),
        };
        // ArgumentList passes each argument separately and leaves quoting to the runtime.
        if (isCmd) { psi.ArgumentList.Add("/c"); psi.ArgumentList.Add(exe); }
        foreach (var a in args) psi.ArgumentList.Add(a);

        using var proc = new Process { StartInfo = psi };

        proc.Start();
        var pid = proc.Id;
        // Registered right after start so KillLiveProcesses can reach the process for the whole
        // call; the finally block removes it again.
        LiveProcesses[pid] = proc;
        // Becomes true only after a normal exit within the deadline. Every other path (overflow,
        // timeout, cancellation or an exception) kills the process tree in finally.
        var nominal = false;
        try
        {
            // Le TextWriter doit libérer son buffer encodeur AVANT la lecture de la
            // sortie : using en bloc (pas de using-déclaration).
            await using (var input = new StreamWriter(proc.StandardInput.BaseStream, new UTF8Encoding(false)))
            {
                // The write uses the caller's token but not the deadline. Ending this block closes
                // stdin, so the child sees the end of its input before any output is read.
                if (stdin is not null) await input.WriteAsync(stdin.AsMemory(), ct).ConfigureAwait(false);
            }

            // Plafond 16 Mi caractères cumulés, budget partagé créé AVANT la lecture parallèle :
            // dépassement ⇒ arbre de processus tué, fail-closed, résultat
            // rejeté = Unreadable. Chaque lecteur accumule dans un StringBuilder unique.
            var budget = new OutputBudget(MaxOutputChars);
            // Both readers start before either is awaited, so neither pipe can fill up and stall
            // the child while the other is being drained. Both draw on the one budget.
            var outTask = ReadBoundedAsync(proc.StandardOutput, budget, ct);
            var errTask = ReadBoundedAsync(proc.StandardError, budget, ct);

            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The deadline covers the reading and the exit wait together, but not the stdin write.
            deadline.CancelAfter(timeout);

            // When the deadline fires, WaitAsync throws OperationCanceledException while the
            // caller's token is still uncancelled, which RunCoreAsync reports as a timeout.
            // A stream that overflows first ends the wait at once: the other may stay open while
            // the child, its output no longer drained, blocks.
            var premier = await Task.WhenAny(outTask, errTask).WaitAsync(deadline.Token).ConfigureAwait(false);
            if ((await premier.ConfigureAwait(false)).Deborde) return (-1, string.Empty, string.Empty, true);
            await Task.WhenAll(outTask, errTask).WaitAsync(deadline.Token).ConfigureAwait(false);
            var (stdout, debordeOut) = await outTask.ConfigureAwait(false);
            var (stderr, debordeErr) = await errTask.ConfigureAwait(false);
            var deborde = debordeOut || debordeErr;
            // On overflow both texts are dropped and -1 stands as the code. nominal stays false,
            // so finally kills the tree.
            if (deborde) return (-1, string.Empty, string.Empty, true);

            // The streams can close before the process exits, so the exit is awaited separately,
            // under the same deadline, before ExitCode is read.
            await proc.WaitForExitAsync(deadline.Token).ConfigureAwait(false);
            nominal = true;
            return (proc.ExitCode, stdout, stderr, false);
        }
        finally
        {
            // Removal comes before the kill. If KillLiveProcesses has already cleared the entry,
            // TryRemove simply finds nothing.
            LiveProcesses.TryRemove(pid, out _);
            if (!nominal) TryKillTree(proc);
        }
    }

    /// <summary>
    /// Lit un flux jusqu'à sa fermeture, en s'arrêtant net avec un signal de déclassement dès
    /// que le plafond est franchi. <see cref="OutputBudget.TryConsume"/> sert de point
    /// de passage unique aux deux voies : aucun code de test de plafond ne peut être doublé par
    /// une autre approximation.
    /// </summary>
    internal static async Task<(string Texte, bool Deborde)> ReadBoundedAsync(
        TextReader lecteur, OutputBudget budget, CancellationToken ct)
    {
        // Reads 8192 characters at a time. A chunk that breaks the budget is not appended, and all
        // text read so far is discarded.
        var bloc = new char[8192];
        var accumule = new System.Text.StringBuilder();
        while (true)
        {
            var n = await lecteur.ReadAsync(bloc.AsMemory(), ct).ConfigureAwait(false);
            // A zero-length read means the stream has closed; it returns before consuming
            // anything, so end of stream never trips the budget.
            if (n == 0) return (accumule.ToString(), false);
            // With 100 characters left and a full 8192-character read, the counter drops to -8092
            // and this stream reports overflow. The other stream then fails on its next non-empty
            // read as well.
            if (!budget.TryConsume(n)) return (string.Empty, true);
            accumule.Append(bloc, 0, n);
        }
    }

    /// <summary>Arrêt complet d'un processus agent et de ses descendants — jamais orphelin.</summary>
    internal static void TryKillTree(Process proc)
    {
        // Kills the process and all of its descendants. Errors from a process that has already
        // exited are swallowed.
        try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); }
        catch { /* déjà sorti ou jamais démarré */ }
    }

    /// <summary>Arrêt des appels agent encore en cours — fermeture du poste.</summary>
    internal static void KillLiveProcesses()
    {
        // Kills every tracked child, then clears the map. Calls still running later find their
        // entry gone in their finally block.
        foreach (var proc in LiveProcesses.Values) TryKillTree(proc);
        LiveProcesses.Clear();
    }

    /// <summary>
    /// Returns the value only when the property holds a JSON string; a missing or non-string value
    /// gives null.
    /// </summary>
    internal static string? Prop(JsonElement e, string name) =>
        e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    /// <summary>Blocs du message d'un événement assistant/user (content est un tableau).</summary>
    internal static IEnumerable<JsonElement> Blocks(JsonElement root)
    {
        // Yields nothing unless message is an object whose content is an array. Non-object entries
        // in that array are skipped.
        if (root.TryGetProperty("message", out var msg) && msg.ValueKind == JsonValueKind.Object &&
            msg.TryGetProperty("content", out var content))
        {
            if (content.ValueKind != JsonValueKind.Array) yield break;
            foreach (var block in content.EnumerateArray())
            {
                if (block.ValueKind == JsonValueKind.Object) yield return block;
            }
        }
    }

    /// <summary>Appels d'outil d'un message d'assistant, avec leur identifiant.</summary>
    internal static IEnumerable<AgentToolCall> ToolCalls(JsonElement root)
    {
        foreach (var block in Blocks(root))
        {
            if (Prop(block, "type") != "tool_use") continue;
            // A tool_use block produces a call only when it has a string name.
            if (Prop(block, "name") is not { } name) continue;
            // The input is kept as raw JSON text, "{}" when absent. A missing id becomes an empty
            // string.
            var input = block.TryGetProperty("input", out var i) ? i.GetRawText() : "{}";
            yield return new AgentToolCall(Prop(block, "id") ?? "", name, input, ToolOutcome.Pending);
        }
    }

    /// <summary>Retours d'outil d'un message user : (identifiant de l'appel, erreur).</summary>
    internal static IEnumerable<(string ToolUseId, bool IsError)> ToolResults(JsonElement root)
    {
        foreach (var block in Blocks(root))
        {
            if (Prop(block, "type") != "tool_result") continue;
            if (Prop(block, "tool_use_id") is not { } id) continue;
            // Only a JSON true marks an error; a missing flag or any other value counts as
            // success.
            var isError = block.TryGetProperty("is_error", out var e) && e.ValueKind == JsonValueKind.True;
            yield return (id, isError);
        }
    }
}
