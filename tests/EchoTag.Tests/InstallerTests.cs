using System.Diagnostics;
using System.Text.Json.Nodes;

namespace EchoTag.Tests;

/// <summary>
/// Runs the built installer under Mono on its own Xvfb display, with a temporary home as the
/// user's profile, and answers its dialogs with the keyboard as a user would.
/// </summary>
public class InstallerTests
{
    private const string DialogTitle = "EchoTag by Jane Doe Setup";

    [Fact]
    public void InstallReplacesTheFolderAndKeepsSettingsWhileCancelWritesNothing()
    {
        // The first display number that no X server, running or killed, has locked.
        var display = $":{Enumerable.Range(100, 900).First(number => !File.Exists($"/tmp/.X{number}-lock"))}";
        using var xvfb = Process.Start(new ProcessStartInfo("Xvfb", [display, "-screen", "0", "1024x768x24"]) { RedirectStandardError = true })!;
        try
        {
            Assert.True(SpinWait.SpinUntil(() => File.Exists($"/tmp/.X11-unix/X{display[1..]}"), TimeSpan.FromSeconds(10)));
            var home = TestAudio.TempFolder();
            var installRoot = Path.Combine(home, ".local", "share", "Programs", "EchoTag");
            var settingsPath = Path.Combine(home, ".local", "share", "EchoTag", "settings.json");
            Directory.CreateDirectory(installRoot);
            Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
            File.WriteAllText(Path.Combine(installRoot, "stale.txt"), "from an earlier install");
            File.WriteAllText(settingsPath, """{ "MinimumConfidence": 0.9, "AcoustIdClientKey": "secret" }""");

            // Mono has no COM, so the Start-menu step ends the install with its error after all the others.
            Assert.Equal(1, RunInstaller(home, display, "Return"));

            Assert.True(File.Exists(Path.Combine(installRoot, "EchoTag.exe")));
            Assert.True(File.Exists(Path.Combine(installRoot, "fpcalc.exe")));
            Assert.False(File.Exists(Path.Combine(installRoot, "stale.txt")));
            var settings = JsonNode.Parse(File.ReadAllText(settingsPath))!.AsObject();
            Assert.Equal(0.9, (double)settings["MinimumConfidence"]!);
            Assert.Equal(Path.Combine(installRoot, "fpcalc.exe"), (string?)settings["FpcalcPath"]);
            Assert.False(settings.ContainsKey("AcoustIdClientKey"));

            var cancelHome = TestAudio.TempFolder();
            Assert.Equal(0, RunInstaller(cancelHome, display, "Escape"));
            Assert.Empty(Directory.GetFileSystemEntries(cancelHome));
        }
        finally
        {
            xvfb.Kill();
        }
    }

    /// <summary>
    /// Answers the first dialog with the given key and every later one with Return, until the
    /// installer exits or a minute has passed.
    /// </summary>
    private static int RunInstaller(string home, string display, string firstKey)
    {
        var startInfo = new ProcessStartInfo("mono", [TestAudio.RepoPath("002_EchoTagSetup", "src", "bin", TestAudio.Configuration, "net48", "EchoTagSetup.exe")])
        {
            WorkingDirectory = home,
        };
        startInfo.Environment["HOME"] = home;
        startInfo.Environment["DISPLAY"] = display;
        startInfo.Environment.Remove("XDG_DATA_HOME");
        using var installer = Process.Start(startInfo)!;
        var key = firstKey;
        var started = Stopwatch.StartNew();
        while (!installer.WaitForExit(1000))
        {
            if (started.Elapsed > TimeSpan.FromMinutes(1))
            {
                installer.Kill();
                throw new TimeoutException("The installer did not finish within a minute.");
            }

            if (Xdotool(display, "search", "--name", DialogTitle).Length > 0)
            {
                Xdotool(display, "key", key);
                key = "Return";
            }
        }

        return installer.ExitCode;
    }

    private static string Xdotool(string display, params string[] arguments)
    {
        var startInfo = new ProcessStartInfo("xdotool", arguments) { RedirectStandardOutput = true };
        startInfo.Environment["DISPLAY"] = display;
        using var process = Process.Start(startInfo)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output.Trim();
    }
}
