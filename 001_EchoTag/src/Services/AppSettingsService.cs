/*
 * Stores user settings as indented JSON in the per-user local application data folder and finds
 * the fpcalc executable. Load reads the file, removes any stored AcoustIdClientKey from disk, then
 * deserializes. Both Load and Save pass settings through WithDefaults. A missing or unreadable
 * file gives fresh defaults instead of an exception.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EchoTag.Services;

public sealed class EchoTagSettings
{
    public string AcoustIdProxyUrl { get; set; } = null!;
    public double MinimumConfidence { get; set; } = 0.85;
    public bool OnlineLookupsEnabled { get; set; } = true;
    public string? FpcalcPath { get; set; }
    public bool? UseDarkTheme { get; set; }
    public DateTimeOffset? PrivacyNoticeAcceptedAt { get; set; }
    public bool ReportsUseFullPaths { get; set; }
}

public static class AppSettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    public const string DefaultAcoustIdProxyUrl = "https://proxy.example/api/echotag/acoustid/lookup";

    public static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "EchoTag", "settings.json");

    public static EchoTagSettings Load()
    {
        try
        {
            if (!File.Exists(SettingsPath))
                return WithDefaults(new EchoTagSettings());

            var json = File.ReadAllText(SettingsPath);
            // This rewrites the file only when the key is present. Deserialization below still
            // reads the original text, but that property has no matching member, so it is ignored.
            RemovePersistedAcoustIdClientKey(json);
            return WithDefaults(JsonSerializer.Deserialize<EchoTagSettings>(json, JsonOptions) ?? new EchoTagSettings());
        }
        catch
        {
            // Any read or parse failure falls back to defaults instead of propagating.
            return WithDefaults(new EchoTagSettings());
        }
    }

    public static void Save(EchoTagSettings settings)
    {
        var settingsPath = SettingsPath;
        Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
        // WithDefaults changes and returns the caller's object, so the caller also sees the
        // normalized values.
        File.WriteAllText(settingsPath, JsonSerializer.Serialize(WithDefaults(settings), JsonOptions));
    }

    public static string? FindBundledFpcalc()
    {
        var candidates = new List<string>
        {
            Path.Combine(AppContext.BaseDirectory, "fpcalc.exe"),
            Path.Combine(Environment.CurrentDirectory, "fpcalc.exe"),
            Path.Combine(Environment.CurrentDirectory, "tools", "fpcalc", "fpcalc.exe")
        };

        // Walks from the base directory up to the root and adds each ancestor's
        // tools\fpcalc\fpcalc.exe; from C:\app\bin it tries C:\app\bin, then C:\app, then C:\.
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (directory is not null)
        {
            candidates.Add(Path.Combine(directory.FullName, "tools", "fpcalc", "fpcalc.exe"));
            directory = directory.Parent;
        }

        // The first existing candidate in list order wins; if none exists the result is null.
        return candidates
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => Path.GetFullPath(path))
            .FirstOrDefault(File.Exists);
    }

    private static EchoTagSettings WithDefaults(EchoTagSettings settings)
    {
        // A value such as 1.2 or -0.1 becomes 0.85; 0 and 1 are kept.
        if (settings.MinimumConfidence is < 0 or > 1)
            settings.MinimumConfidence = 0.85;

        if (string.IsNullOrWhiteSpace(settings.AcoustIdProxyUrl))
            settings.AcoustIdProxyUrl = DefaultAcoustIdProxyUrl;

        if (string.IsNullOrWhiteSpace(settings.FpcalcPath) || !File.Exists(settings.FpcalcPath))
            settings.FpcalcPath = FindBundledFpcalc();

        return settings;
    }

    private static void RemovePersistedAcoustIdClientKey(string json)
    {
        try
        {
            // Returns without writing when the text is not a JSON object or lacks the key.
            if (JsonNode.Parse(json) is not JsonObject root || !root.Remove("AcoustIdClientKey"))
                return;

            File.WriteAllText(SettingsPath, root.ToJsonString(JsonOptions));
        }
        catch
        {
        }
    }
}
