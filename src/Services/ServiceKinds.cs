/*
 * The outcomes of the AI, model install, agent and update services.
 */
namespace VoxLocal.Services;

public enum AiOutputKind { Rewrite, Draft }

public enum AiRewriteStatus { Ok, Disabled, NoKey, Offline, TimedOut, RateLimited, Refused, Cancelled, Failed }

public enum ModelInstallIssue
{
    None, Canceled, TimedOut, DiskFull, InvalidArchive, Network, Incomplete, TooLarge,
    IntegrityFailed, AlreadyRunning, Unknown,
}

/// <summary>
/// ActionService uses ToolFailed when a tool call completed with a failure, so the action did not
/// run, and ToolThrew when a tool started but its outcome is unknown, so the action may have run.
/// </summary>
public enum AgentStatus
{
    Ok, NotInstalled, NoServerList, Unreadable, Blocked, ToolFailed, ToolThrew, TimedOut, Cancelled, Failed,
}

public enum CliTerminal { Absent, Unknown, Clean, Failed }

public enum ExecutionEvidence { NotStarted, StartedOutcomeUnknown, CompletedSucceeded, CompletedFailed }

public enum ToolOutcome { Pending, Succeeded, Failed }

/// <summary>
/// UpdateService returns a cancelled download to UpdateAvailable and sets PackageRejected for any
/// other download failure.
/// </summary>
public enum UpdateCheckOutcome
{
    NeverChecked, NotConfigured, NotApplicable, UpToDate, UpdateAvailable, Downloading, UpdateReady,
    PackageRejected, Unavailable,
}
