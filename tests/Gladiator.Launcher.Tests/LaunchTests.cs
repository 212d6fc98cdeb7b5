namespace Gladiator.Launcher.Tests;

/// <summary>Jobs 1 and 2: the launcher starts the game beside it and hands back its exit code.</summary>
public class LaunchTests
{
    /// <summary>
    /// Launches Gladiator.Launcher inside dir and puts gameExit into its environment as
    /// GLADIATOR_STUB_EXIT, which is the code each test then expects back.
    /// </summary>
    private static (int Code, string Out, string Err) RunLauncher(string dir, string[] args, string gameExit) =>
        PublishedLauncher.Run(Path.Combine(dir, "Gladiator.Launcher"), args,
            new Dictionary<string, string?> { ["GLADIATOR_STUB_EXIT"] = gameExit });

    [Fact]
    public void StartsTheGameWithTheLaunchersArgumentsAndHandsBackItsExitCode()
    {
        var run = RunLauncher(PublishedLauncher.NewFolder(withGame: true), ["--dev", "two words"], "3");

        Assert.Equal(3, run.Code);
        Assert.Contains("Not an installed build — skipping the update check.", run.Out);
        // "two words" must arrive as one line, so the arguments reach the game unsplit.
        Assert.EndsWith("\n--dev\ntwo words\n", run.Out);
    }

    [Fact]
    public void WithoutTheGameSaysWhereItLookedAndExits1()
    {
        var dir = PublishedLauncher.NewFolder(withGame: false);

        var run = RunLauncher(dir, [], "0");

        Assert.Equal(1, run.Code);
        Assert.Contains("Could not find gladiator.x86_64 next to the launcher.", run.Err);
        Assert.Contains("Looked in: " + dir, run.Err);
    }

    [Fact]
    public void GivesUpWith75AfterTheThirdOutOfDateRun()
    {
        var run = RunLauncher(PublishedLauncher.NewFolder(withGame: true), ["round"], "75");

        Assert.Equal(75, run.Code);
        // Exit 75 on every run: "round" is printed by three runs, then the launcher stops.
        Assert.Equal(3, run.Out.Split('\n').Count(line => line == "round"));
        Assert.Contains("The server requires a newer version, but no update is available yet.", run.Err);
    }
}
