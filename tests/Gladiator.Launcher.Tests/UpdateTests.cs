using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace Gladiator.Launcher.Tests;

/// <summary>
/// Releases 1.0.0 and 1.0.1 packed by vpk from the published launcher and the stand-in game, and
/// served on 127.0.0.1 as the release feed. Each has an app id of its own, so that no update
/// that another test left pending in Velopack's packages folder is applied at start.
/// </summary>
public sealed class Releases : IDisposable
{
    private readonly string appId = "GladiatorTest" + Guid.NewGuid().ToString("N");
    private readonly string dir = PublishedLauncher.NewEmptyFolder();
    private readonly HttpListener server = new();

    public ConcurrentQueue<string> Requests { get; } = new();

    public string FeedUrl { get; } = $"http://127.0.0.1:{FreePort()}/";

    /// <summary>The AppImage that vpk made last, of 1.0.1.</summary>
    public string LatestAppImage => Path.Combine(dir, appId + ".AppImage");

    public Releases()
    {
        var packDir = PublishedLauncher.NewFolder(withGame: true);
        Pack(packDir, "1.0.0");
        Installed = Path.Combine(PublishedLauncher.NewEmptyFolder(), "Gladiator.AppImage");
        File.Copy(LatestAppImage, Installed);
        Pack(packDir, "1.0.1");

        server.Prefixes.Add(FeedUrl);
        server.Start();
        _ = Task.Run(Serve);
    }

    /// <summary>The installed build: a copy of the 1.0.0 AppImage.</summary>
    public string Installed { get; }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        server.Close();
        var packages = Path.Combine("/var/tmp/velopack", appId);
        if (Directory.Exists(packages))
        {
            Directory.Delete(packages, recursive: true);
        }
    }

    private void Pack(string packDir, string version)
    {
        var pack = PublishedLauncher.Run("vpk", ["pack", "--packId", appId, "--packVersion", version,
            "--packDir", packDir, "--mainExe", "Gladiator.Launcher", "--runtime", PublishedLauncher.Rid,
            "--outputDir", dir]);
        Assert.True(pack.Code == 0, pack.Out + pack.Err);
    }

    private async Task Serve()
    {
        while (server.IsListening)
        {
            var context = await server.GetContextAsync();
            Requests.Enqueue(context.Request.Url!.PathAndQuery);
            var file = Path.Combine(dir, Path.GetFileName(context.Request.Url.AbsolutePath));
            if (File.Exists(file))
            {
                await using var content = File.OpenRead(file);
                context.Response.ContentLength64 = content.Length;
                await content.CopyToAsync(context.Response.OutputStream);
            }
            else
            {
                context.Response.StatusCode = 404;
            }
            context.Response.Close();
        }
    }
}

/// <summary>Jobs 3, 4 and 6: an installed build updates itself, or starts as it is when it can't.</summary>
public class UpdateTests
{
    private static (int Code, string Out, string Err) RunAppImage(string appImage, string feedUrl, string? display) =>
        PublishedLauncher.Run(appImage, ["--dev", "two words"], new Dictionary<string, string?>
        {
            ["APPIMAGE_EXTRACT_AND_RUN"] = "1",
            ["GLADIATOR_UPDATE_FEED_URL"] = feedUrl,
            ["DISPLAY"] = display,
        });

    [Fact]
    public void InstalledBuildUpdatesItselfAndRestartsAsTheNewVersion()
    {
        using var releases = new Releases();

        var run = RunAppImage(releases.Installed, releases.FeedUrl, Environment.GetEnvironmentVariable("DISPLAY"));

        Assert.Contains("Updating to 1.0.1...", run.Out);
        // Started through the update window, the updater writes to the window's pipe, not here.
        Assert.DoesNotContain("Velopack Updater", run.Out);
        Assert.True(SpinWait.SpinUntil(() => releases.Requests.Any(request => request.Contains("localVersion=1.0.1")),
            TimeSpan.FromMinutes(1)), string.Join("\n", releases.Requests) + run.Err);
        Assert.True(File.ReadAllBytes(releases.Installed).SequenceEqual(File.ReadAllBytes(releases.LatestAppImage)));
    }

    [Fact]
    public void FailedUpdateIsPrintedAndTheInstalledVersionStarts()
    {
        using var releases = new Releases();

        var run = RunAppImage(releases.Installed, $"http://127.0.0.1:{Releases.FreePort()}/", display: null);

        Assert.Equal(0, run.Code);
        Assert.Contains("Update check failed (", run.Err);
        Assert.Contains("Starting the installed version instead.", run.Err);
        Assert.Equal("--dev\ntwo words\n", run.Out);
    }
}
