using EchoTag.Services;

namespace EchoTag.Tests;

/// <summary>
/// Audio that the tests make themselves: short PCM WAV files of seeded random tones, so that
/// fpcalc gives each seed its own fingerprint.
/// </summary>
internal static class TestAudio
{
    private const int SampleRate = 11025;

    public static string WriteWav(string path, int seed, int seconds = 12, int changeFromSecond = int.MaxValue)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var random = new Random(seed);
        var other = new Random(seed + 1000);
        var samples = new short[SampleRate * seconds];
        var frequency = 0.0;
        for (var i = 0; i < samples.Length; i++)
        {
            // A new tone every quarter second; from changeFromSecond on the tones come from another seed.
            if (i % (SampleRate / 4) == 0)
            {
                frequency = 150 + (i / SampleRate >= changeFromSecond ? other : random).Next(1800);
            }

            samples[i] = (short)(9000 * Math.Sin(2 * Math.PI * frequency * i / SampleRate));
        }

        using var writer = new BinaryWriter(File.Create(path));
        writer.Write("RIFF"u8);
        writer.Write(36 + samples.Length * 2);
        writer.Write("WAVEfmt "u8);
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(SampleRate);
        writer.Write(SampleRate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(samples.Length * 2);
        foreach (var sample in samples)
        {
            writer.Write(sample);
        }

        return path;
    }

    public static string WriteTaggedWav(string path, int seed, string title, string artist, string album, uint track, int seconds = 12)
    {
        WriteWav(path, seed, seconds);
        using var file = TagLib.File.Create(path);
        file.Tag.Title = title;
        file.Tag.Performers = [artist];
        file.Tag.Album = album;
        file.Tag.Track = track;
        file.Save();
        return path;
    }

    public static TagLib.Tag ReadTag(string path)
    {
        using var file = TagLib.File.Create(path);
        return file.Tag;
    }

    public static string TempFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "echotag-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// A file of this checkout, built or not, found from the test's own folder upwards.
    /// </summary>
    public static string RepoPath(params string[] parts)
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "EchoTag.slnx")))
        {
            folder = folder.Parent!;
        }

        return Path.Combine([folder.FullName, .. parts]);
    }

    /// <summary>
    /// The build configuration of the tests, which the projects that they start share.
    /// </summary>
#if DEBUG
    public const string Configuration = "Debug";
#else
    public const string Configuration = "Release";
#endif

    public static OrganizerOptions Options(string source, string output, bool online, string? proxyUrl = null, string? fpcalcPath = null, double minimumConfidence = 0.85)
        => new(source, output, proxyUrl, fpcalcPath, minimumConfidence, online, false);

    /// <summary>
    /// Keeps every report in order as it is made; Progress&lt;T&gt; would post them later.
    /// </summary>
    public sealed class ProgressLog : IProgress<OrganizationProgress>
    {
        public List<OrganizationProgress> Reports { get; } = [];

        public void Report(OrganizationProgress value)
        {
            lock (Reports)
            {
                Reports.Add(value);
            }
        }
    }
}
