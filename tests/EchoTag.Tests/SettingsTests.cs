/*
 * Checks that AppSettingsService loads defaults when no file exists, replaces invalid values,
 * removes the obsolete AcoustIdClientKey from the file while loading, and keeps saved values
 * across a reload. The settings file lives under XDG_DATA_HOME, which is pointed at a fresh
 * temporary folder and restored in the finally block.
 */
using System.Text.Json.Nodes;
using EchoTag.Services;

namespace EchoTag.Tests;

public class SettingsTests
{
    [Fact]
    public void SettingsLoadWithDefaultsSaveAndDropTheObsoleteClientKey()
    {
        // Local application data follows XDG_DATA_HOME here, as it follows the profile on Windows.
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", TestAudio.TempFolder());
        try
        {
            var defaults = AppSettingsService.Load();
            // Loading with no file returns defaults and does not create one.
            Assert.False(File.Exists(AppSettingsService.SettingsPath));
            Assert.Equal((0.85, true, AppSettingsService.DefaultAcoustIdProxyUrl), (defaults.MinimumConfidence, defaults.OnlineLookupsEnabled, defaults.AcoustIdProxyUrl));

            Directory.CreateDirectory(Path.GetDirectoryName(AppSettingsService.SettingsPath)!);
            // 1.5 is out of range and comes back as 0.85, and a missing fpcalc path falls back to
            // the bundled fpcalc.
            File.WriteAllText(AppSettingsService.SettingsPath, """{ "MinimumConfidence": 1.5, "UseDarkTheme": true, "AcoustIdClientKey": "secret", "FpcalcPath": "/missing/fpcalc.exe" }""");
            var loaded = AppSettingsService.Load();
            Assert.Equal((0.85, true), (loaded.MinimumConfidence, loaded.UseDarkTheme));
            Assert.Equal(AppSettingsService.FindBundledFpcalc(), loaded.FpcalcPath);
            // The key is removed by Load itself, before any Save.
            Assert.False(JsonNode.Parse(File.ReadAllText(AppSettingsService.SettingsPath))!.AsObject().ContainsKey("AcoustIdClientKey"));

            loaded.MinimumConfidence = 0.9;
            loaded.OnlineLookupsEnabled = false;
            loaded.AcoustIdProxyUrl = "http://127.0.0.1:5080/api/echotag/acoustid/lookup";
            AppSettingsService.Save(loaded);
            var saved = AppSettingsService.Load();
            // UseDarkTheme, which was only set in the hand-written file, survives the save.
            Assert.Equal((0.9, false, "http://127.0.0.1:5080/api/echotag/acoustid/lookup", true), (saved.MinimumConfidence, saved.OnlineLookupsEnabled, saved.AcoustIdProxyUrl, saved.UseDarkTheme));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
        }
    }
}
