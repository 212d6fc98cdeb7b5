/*
 * Starts the launcher with the update-window argument and drives it line by line. It first prints
 * "ready", then answers each "start" request with "failed" or "started", and exits 0 on "close". A
 * second test removes both display variables and expects exit 1 with no "ready".
 */
using System.Diagnostics;
using System.Text.Json;

namespace Gladiator.Launcher.Tests;

/// <summary>Job 5: the update window helper, driven over its standard input and output.</summary>
public class UpdateWindowTests
{
    private const string LinuxUpdateWindowArgument = "--gladiator-update-window";

    /// <summary>
    /// For example, "/bin/sleep" gives "start " followed by JSON with Executable "/bin/sleep",
    /// Arguments ["5"] and WorkingDirectory "/".
    /// </summary>
    private static string StartLine(string executable) => "start " + JsonSerializer.Serialize(
        new { Executable = executable, Arguments = new[] { "5" }, WorkingDirectory = "/" });

    [Fact]
    public void AnswersStartRequestsAndExitsOnClose()
    {
        var startInfo = new ProcessStartInfo(PublishedLauncher.Exe, LinuxUpdateWindowArgument)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        using var helper = Process.Start(startInfo)!;

        // Each ReadLine blocks until the helper answers, so every request waits for the reply to
        // the one before it.
        Assert.Equal("ready", helper.StandardOutput.ReadLine());
        helper.StandardInput.WriteLine(StartLine("/no/such/updater"));
        Assert.Equal("failed", helper.StandardOutput.ReadLine());
        helper.StandardInput.WriteLine(StartLine("/bin/sleep"));
        Assert.Equal("started", helper.StandardOutput.ReadLine());
        helper.StandardInput.WriteLine("close");
        Assert.True(helper.WaitForExit(TimeSpan.FromSeconds(30)));
        Assert.Equal(0, helper.ExitCode);
    }

    [Fact]
    public void WithoutADisplayIsNeverReadyAndExits1()
    {
        // Null values make Run remove these variables from the inherited environment rather than
        // set them empty.
        var run = PublishedLauncher.Run(PublishedLauncher.Exe, [LinuxUpdateWindowArgument],
            new Dictionary<string, string?> { ["DISPLAY"] = null, ["WAYLAND_DISPLAY"] = null });

        Assert.Equal(1, run.Code);
        Assert.DoesNotContain("ready", run.Out);
    }
}
