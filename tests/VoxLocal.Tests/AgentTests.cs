using VoxLocal.Services;
using Xunit;

namespace VoxLocal.Tests;

/// <summary>ActionService → ClaudeCodeAgent → the agent CLI stand-in (stubs/agent-cli), found where
/// the agent looks for an npm install: ApplicationData/npm (XDG_CONFIG_HOME here).</summary>
public class AgentTests
{
    private static async Task<ActionProposalResult> Propose(string model)
    {
        using var dir = new TempDir();
        var npm = Directory.CreateDirectory(Path.Combine(dir.Path, "npm")).FullName;
        var cli = Path.Combine(npm, "claude.exe");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "agent-cli", "claude.exe"), cli);
        File.SetUnixFileMode(cli, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir.Path);
        try
        {
            var log = new Logger(dir.File("logs"));
            var settings = new SettingsService(log, dir.Path);
            settings.Current.Actions.Enabled = true;
            settings.Current.Actions.Model = model;
            var actions = new ActionService(log, settings, new ClaudeCodeAgent(log));
            Assert.True(actions.IsAvailable);
            return await actions.ProposeAsync("envoie un mail à Marie", "Réunion demain à dix heures.", Guid.NewGuid().ToString(), CancellationToken.None);
        }
        finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous); }
    }

    [Fact]
    public async Task TheAgentProposesAnActionFromTheInstruction()
    {
        var result = await Propose("sonnet");
        Assert.True(result.IsOk, result.Message);
        Assert.Contains("envoie un mail à Marie", result.Proposal!.Summary);
        Assert.False(result.Proposal.NeedsConfirmation);
    }

    [Fact]
    public async Task AFailingAgentRunGivesFailed()
    {
        var result = await Propose("inconnu");
        Assert.Equal(AgentStatus.Failed, result.Status);
        Assert.Null(result.Proposal);
    }

    [Theory]
    [InlineData("Voici : {\"summary\":\"Créer un brouillon\",\"tool\":\"mcp__mail__draft\",\"arguments\":{\"to\":\"x\"}}", "mcp__mail__draft")]
    [InlineData("{\"summary\":\"Ouvrir\",\"tool\":\"\"}", null)]
    public void AProposalIsReadFromTheAgentsText(string text, string? tool)
    {
        var proposal = ActionService.ParseProposal(text)!;
        Assert.Equal(tool, proposal.Tool);
        Assert.Equal(tool is not null, proposal.NeedsConfirmation);
    }

    [Fact]
    public void TextWithoutAProposalIsUnreadable()
    {
        Assert.Null(ActionService.ParseProposal("pas de JSON"));
        Assert.Null(ActionService.ParseProposal("{\"tool\":\"x\"}"));
    }
}
