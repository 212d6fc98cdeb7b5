using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Gladiator.Launcher.Tests;

/// <summary>
/// Publishes the launcher once, for the machine's runtime, for all the tests; each test runs it
/// from a folder of its own, the way its users run it.
/// </summary>
public static class PublishedLauncher
{
    public static readonly string RepoRoot = FindRepoRoot();
    public static readonly string Rid = RuntimeInformation.RuntimeIdentifier;

    private static readonly string Root = Path.Combine(AppContext.BaseDirectory, "runs");
    private static readonly Lazy<string> Published = new(Publish);

    public static string Dir => Published.Value;

    public static string Exe => Path.Combine(Dir, "Gladiator.Launcher");

    /// <summary>A new folder beside the published launcher, so that publishing never removes it.</summary>
    public static string NewEmptyFolder() =>
        Directory.CreateDirectory(Path.Combine(Dir, "..", Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>A new folder with the launcher's files and, when asked, the stand-in game.</summary>
    public static string NewFolder(bool withGame)
    {
        var dir = NewEmptyFolder();
        foreach (var file in Directory.GetFiles(Dir))
        {
            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        }
        if (withGame)
        {
            File.Copy(Path.Combine(RepoRoot, "stubs", "gladiator.x86_64"), Path.Combine(dir, "gladiator.x86_64"));
        }
        return dir;
    }

    /// <summary>
    /// Runs a program with no input and returns once it and everything that holds its output
    /// (a window helper, an updater) have finished. A null value removes the variable.
    /// </summary>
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
            if (value is null)
            {
                startInfo.Environment.Remove(name);
            }
            else
            {
                startInfo.Environment[name] = value;
            }
        }
        using var process = Process.Start(startInfo)!;
        process.StandardInput.Close();
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(TimeSpan.FromMinutes(3)) || !Task.WaitAll([stdout, stderr], TimeSpan.FromMinutes(2)))
        {
            process.Kill(entireProcessTree: true);
            Assert.Fail($"{exe} did not finish in time.");
        }
        return (process.ExitCode, stdout.Result, stderr.Result);
    }

    private static string Publish()
    {
        if (Directory.Exists(Root))
        {
            Directory.Delete(Root, recursive: true);
        }
        var dir = Path.Combine(Root, "publish");
        var publish = Run("dotnet", ["publish", Path.Combine(RepoRoot, "src"), "-c", "Release",
            "-r", Rid, "--self-contained", "false", "-o", dir]);
        Assert.True(publish.Code == 0, publish.Out + publish.Err);
        return dir;
    }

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
