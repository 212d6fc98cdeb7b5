using System.Diagnostics;

namespace Gladiator.Launcher.Tests;

/// <summary>
/// Publishes the launcher once for the tests; each test runs it from a folder of its own, the way
/// its users run it.
/// </summary>
public sealed class PublishedLauncher : IDisposable
{
    public static readonly string RepoRoot = FindRepoRoot();
    public static readonly string StubGame = Path.Combine(RepoRoot, "stubs", "gladiator.x86_64");

    private readonly string root = Directory.CreateTempSubdirectory("gladiator-tests-").FullName;

    public string PublishDir => Path.Combine(root, "publish");

    public PublishedLauncher()
    {
        var publish = Run("dotnet", ["publish", Path.Combine(RepoRoot, "src"), "-c", "Release", "-o", PublishDir]);
        Assert.True(publish.Code == 0, publish.Out + publish.Err);
    }

    /// <summary>A new folder with the launcher's files and, when asked, the stand-in game.</summary>
    public string NewFolder(bool withGame)
    {
        var dir = Directory.CreateDirectory(Path.Combine(root, Guid.NewGuid().ToString("N"))).FullName;
        foreach (var file in Directory.GetFiles(PublishDir))
        {
            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        }
        if (withGame)
        {
            File.Copy(StubGame, Path.Combine(dir, "gladiator.x86_64"));
        }
        return dir;
    }

    public static (int Code, string Out, string Err) Run(
        string exe, IEnumerable<string> args, IDictionary<string, string?>? env = null)
    {
        var startInfo = new ProcessStartInfo(exe)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
        };
        foreach (var arg in args)
        {
            startInfo.ArgumentList.Add(arg);
        }
        foreach (var (name, value) in env ?? new Dictionary<string, string?>())
        {
            startInfo.Environment[name] = value;
        }
        using var process = Process.Start(startInfo)!;
        process.StandardInput.Close();
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(TimeSpan.FromMinutes(3)))
        {
            process.Kill(entireProcessTree: true);
            Assert.Fail($"{exe} did not exit in time.");
        }
        return (process.ExitCode, stdout.Result, stderr.Result);
    }

    public void Dispose() => Directory.Delete(root, recursive: true);

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "src", "Gladiator.Launcher.csproj")))
        {
            dir = dir.Parent ?? throw new InvalidOperationException("Repository root not found.");
        }
        return dir.FullName;
    }
}
