using System.Diagnostics;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace Gladiator.Launcher;

/// <summary>
/// The game does not know how to update itself — it does not own the installed
/// files. So Velopack puts this launcher in charge of the whole startup: it
/// applies any pending update, starts the game the way you would start it by
/// hand, waits for it, and hands back its exit code.
///
/// If the game exits with the "you are out of date" code, the launcher has
/// another go at updating and starts the game again.
/// </summary>
internal static class Program
{
    /// <summary>The game executable for this platform.</summary>
    private const string WindowsGameExe = "gladiator.exe";
    private const string LinuxGameExe = "gladiator.x86_64";

    /// <summary>Where new versions are published.</summary>
    private const string UpdateFeedUrl = "https://games.example/updates/";

    /// <summary>Set, this environment variable points the launcher at another feed.</summary>
    private const string UpdateFeedUrlVariable = "GLADIATOR_UPDATE_FEED_URL";

    /// <summary>The exit code the game uses to ask for a newer version.</summary>
    private const int ExitCodeUpdateRequested = 75;

    /// <summary>How many times we will let the game ask for a newer version.</summary>
    private const int MaxUpdateRounds = 2;

    /// <summary>
    /// Every non-Windows system gets the Linux executable name.
    /// </summary>
    private static string GameExecutable =>
        OperatingSystem.IsWindows() ? WindowsGameExe : LinuxGameExe;

    private static int Main(string[] args)
    {
        // Must run first: it hands control back to the installer / updater when
        // one of those starts us. It is a no-op on a normal launch.
        VelopackApp.Build().Run();
        if (args is [LinuxUpdateWindow.HelperArgument])
        {
            return LinuxUpdateWindow.RunHelper();
        }

        // Each round tries an update, then runs the game. With MaxUpdateRounds at 2 the game runs
        // at most three times (rounds 0, 1, 2) before the launcher gives up.
        for (var round = 0; ; round++)
        {
            TryUpdate(args);

            var exitCode = RunGame(args);
            if (exitCode != ExitCodeUpdateRequested)
            {
                return exitCode;
            }

            // Hands back 75 unchanged, so whatever started the launcher still sees that the game
            // was outdated.
            if (round >= MaxUpdateRounds)
            {
                Console.Error.WriteLine("The server requires a newer version, but no update is available yet.");
                Console.Error.WriteLine("This usually means the server is mid-deploy — try again in a minute.");
                return exitCode;
            }

            Console.WriteLine("The game reported it is out of date. Checking for an update...");
        }
    }

    /// <summary>
    /// Looks for a newer release and, if there is one, downloads and
    /// applies it. Applying a Velopack update restarts this launcher, so on
    /// success this does not return. Any failure is logged and otherwise
    /// ignored: the installed version can always be launched.
    /// </summary>
    private static void TryUpdate(string[] args)
    {
        using var window = LinuxUpdateWindow.Start();
        try
        {
            // Built inside the try so that a failure while constructing it is also logged and
            // skipped.
            var feedUrl = Environment.GetEnvironmentVariable(UpdateFeedUrlVariable) ?? UpdateFeedUrl;
            var manager = new UpdateManager(new SimpleWebSource(feedUrl), options: null,
                locator: new UpdateProcessLocator(VelopackLocator.Current, window));

            // Dev builds and `dotnet run` are not installed by Velopack;
            // self-updating is meaningless there, so just start the game.
            if (!manager.IsInstalled)
            {
                Console.WriteLine("Not an installed build — skipping the update check.");
                return;
            }

            var update = manager.CheckForUpdates();
            if (update is null)
            {
                return;
            }

            Console.WriteLine($"Updating to {update.TargetFullRelease.Version}...");
            manager.DownloadUpdates(update, progress: percent => window.Send($"download {percent}"));
            // On success this restarts the launcher and does not return, so Main's loop ends here.
            manager.ApplyUpdatesAndRestart(update.TargetFullRelease, args);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"Update check failed ({e.GetType().Name}: {e.Message}).");
            Console.Error.WriteLine("Starting the installed version instead.");
            window.ShowError();
        }
    }

    private static int RunGame(string[] args)
    {
        var gamePath = Path.Combine(AppContext.BaseDirectory, GameExecutable);
        // Returns 1 rather than 75, so a missing executable ends Main without another update
        // round.
        if (!File.Exists(gamePath))
        {
            Console.Error.WriteLine($"Could not find {GameExecutable} next to the launcher.");
            Console.Error.WriteLine("Looked in: " + AppContext.BaseDirectory);
            return 1;
        }

        // Pass the launcher's own arguments (for example "--dev") on to the game.
        var startInfo = new ProcessStartInfo
        {
            FileName = gamePath,
            WorkingDirectory = AppContext.BaseDirectory,
            UseShellExecute = false,
        };
        // ArgumentList keeps each argument as one entry, so an argument that contains spaces
        // arrives intact.
        foreach (var arg in args)
        {
            startInfo.ArgumentList.Add(arg);
        }

        using var game = Process.Start(startInfo);
        if (game is null)
        {
            Console.Error.WriteLine($"Failed to start {GameExecutable}.");
            return 1;
        }

        // ExitCode can only be read after the process has exited.
        game.WaitForExit();
        return game.ExitCode;
    }
}
