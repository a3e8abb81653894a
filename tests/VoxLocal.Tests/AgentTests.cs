/*
 * Runs ActionService against a ClaudeCodeAgent whose executable is the test output's
 * agent-cli/claude.exe, copied into a temporary npm folder under the directory that
 * XDG_CONFIG_HOME points to. WithAgent owns that setup and restores the variable afterwards. Each
 * test passes it a body that proposes, and sometimes executes, the same French instruction. The
 * model name and the mail server's write tools choose the outcome. Two tests call ParseProposal
 * directly on sample agent text.
 */
using VoxLocal.Models;
using VoxLocal.Services;
using Xunit;

namespace VoxLocal.Tests;

/// <summary>ActionService → ClaudeCodeAgent → the agent CLI stand-in (stubs/agent-cli), found where
/// the agent looks for an npm install: ApplicationData/npm (XDG_CONFIG_HOME here).</summary>
public class AgentTests
{
    /// <summary>
    /// The temporary folder lives until run has finished, because the awaited body runs inside the
    /// using scope. The variable is restored in finally even when run throws, since other tests
    /// read the same process environment.
    /// </summary>
    private static async Task<T> WithAgent<T>(string model, Func<ActionService, Task<T>> run, params string[] mailWriteTools)
    {
        using var dir = new TempDir();
        var npm = Directory.CreateDirectory(Path.Combine(dir.Path, "npm")).FullName;
        var cli = Path.Combine(npm, "claude.exe");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "agent-cli", "claude.exe"), cli);
        // Owner read, write and execute only. AnAgentThatCannotStartIsRefusedWithoutServerList
        // later drops the execute bit from this same file.
        File.SetUnixFileMode(cli, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir.Path);
        try
        {
            var log = new Logger(dir.File("logs"));
            var settings = new SettingsService(log, dir.Path);
            settings.Current.Actions.Enabled = true;
            settings.Current.Actions.Model = model;
            // Only the tools listed here are registered as write tools of the mail server. The
            // confirmation test passes one name, and the other tests pass none.
            settings.Current.Actions.Servers.Add(new McpServerPermissions { Name = "mail", WriteTools = mailWriteTools.ToList() });
            var actions = new ActionService(log, settings, new ClaudeCodeAgent(log));
            // Checked before the body runs, so a setup fault fails here instead of showing up as a
            // proposal status.
            Assert.True(actions.IsAvailable);
            return await run(actions);
        }
        finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous); }
    }

    /// <summary>
    /// The session id is a parameter so that a proposal and its execution can share one session.
    /// </summary>
    private static Task<ActionProposalResult> Propose(ActionService actions, string session) =>
        actions.ProposeAsync("envoie un mail à Marie", "Réunion demain à dix heures.", session, CancellationToken.None);

    private static Task<ActionProposalResult> Propose(string model) => WithAgent(model, a => Propose(a, Guid.NewGuid().ToString()));

    [Fact]
    public async Task TheAgentProposesAnActionFromTheInstruction()
    {
        var result = await Propose("sonnet");
        Assert.True(result.IsOk, result.Message);
        Assert.Contains("envoie un mail à Marie", result.Proposal!.Summary);
        Assert.False(result.Proposal.NeedsConfirmation);
    }

    /// <summary>Propose, then execute the confirmed proposal: the tool's own result says whether
    /// the action ran.</summary>
    [Theory]
    [InlineData("send", AgentStatus.Ok)]
    [InlineData("send_fail", AgentStatus.ToolFailed)]
    public async Task AConfirmedProposalRunsItsWriteTool(string tool, AgentStatus expected)
    {
        var (proposal, run) = await WithAgent("sonnet", async actions =>
        {
            var session = Guid.NewGuid().ToString();
            var proposed = (await Propose(actions, session)).Proposal!;
            // Execution reuses the same session and the proposal object just returned.
            return (proposed, await actions.ExecuteAsync(proposed, session, CancellationToken.None));
        }, tool);
        // Tool names take the form mcp__<server>__<tool>, here with the server named mail.
        Assert.Equal("mcp__mail__" + tool, proposal.Tool);
        Assert.True(proposal.NeedsConfirmation);
        // send_fail gives ToolFailed even though the call itself is made: exactly one tool call is
        // recorded either way.
        Assert.Equal(expected, run.Status);
        Assert.Equal("mcp__mail__" + tool, Assert.Single(run.ToolCalls).Name);
    }

    [Fact]
    public async Task AFailingAgentRunGivesFailed()
    {
        // An unknown model name makes the agent run fail, which yields Failed and no proposal
        // rather than an exception.
        var result = await Propose("inconnu");
        Assert.Equal(AgentStatus.Failed, result.Status);
        Assert.Null(result.Proposal);
    }

    /// <summary>An agent CLI that cannot be started gives no server list: a refusal, not an exception.</summary>
    [Fact]
    public async Task AnAgentThatCannotStartIsRefusedWithoutServerList()
    {
        var result = await WithAgent("sonnet", actions =>
        {
            // Removing the execute bit after ActionService reported itself available makes the
            // launch itself fail.
            File.SetUnixFileMode(actions.Agent.Executable!, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            return Propose(actions, Guid.NewGuid().ToString());
        });
        Assert.Equal(AgentStatus.NoServerList, result.Status);
    }

    [Theory]
    [InlineData("Voici : {\"summary\":\"Créer un brouillon\",\"tool\":\"mcp__mail__draft\",\"arguments\":{\"to\":\"x\"}}", "mcp__mail__draft")]
    [InlineData("{\"summary\":\"Ouvrir\",\"tool\":\"\"}", null)]
    public void AProposalIsReadFromTheAgentsText(string text, string? tool)
    {
        // The JSON object is found after leading prose. An empty tool string reads as a null Tool,
        // and NeedsConfirmation is true exactly when a tool is named.
        var proposal = ActionService.ParseProposal(text)!;
        Assert.Equal(tool, proposal.Tool);
        Assert.Equal(tool is not null, proposal.NeedsConfirmation);
    }

    [Fact]
    public void TextWithoutAProposalIsUnreadable()
    {
        // Text with no JSON and an object holding only a tool both yield null.
        Assert.Null(ActionService.ParseProposal("pas de JSON"));
        Assert.Null(ActionService.ParseProposal("{\"tool\":\"x\"}"));
    }
}
