/*
 * Runs the organizer's online path end to end against the stub server from the stubs project.
 * StandInServer builds a catalog of two recordings whose fingerprints come from fpcalc on
 * generated audio. It starts the server on a free loopback port and sets the MusicBrainz and cover
 * URLs through environment variables. As an xUnit class fixture it is created once and shared by
 * both tests, so they use one server process and one catalog. The first test covers fingerprint
 * and text identification, private and unreadable files and reviewed edits; the second covers a
 * low fingerprint score and a proxy that answers HTTP 404.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using EchoTag.Services;

namespace EchoTag.Tests;

/// <summary>
/// Starts the stand-in server on a free loopback port with a catalog fingerprinted by the real
/// fpcalc, and points the MusicBrainz client and the cover fetch at it.
/// </summary>
public sealed class StandInServer : IDisposable
{
    public const string MorningLight = "a0000000-0000-4000-8000-000000000001";
    public const string NightDrive = "a0000000-0000-4000-8000-000000000002";
    public const string Sunrise = "b0000000-0000-4000-8000-000000000001";
    public const string BestOf = "b0000000-0000-4000-8000-000000000002";
    public const string Highway = "b0000000-0000-4000-8000-000000000003";
    /// <summary>
    /// Bytes served as the front cover of the Sunrise release; the first test compares the single
    /// embedded picture of the fingerprinted file with them byte for byte.
    /// </summary>
    public static readonly byte[] Cover = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3, 4];

    private readonly Process _process;

    public StandInServer()
    {
        // The catalog's fingerprints must come from the same fpcalc that the organizer runs, so
        // that the same audio agrees with its catalog entry; a null result stops the fixture with
        // this message.
        FpcalcPath = AppSettingsService.FindBundledFpcalc() ?? throw new InvalidOperationException("Copy fpcalc to tools/fpcalc/fpcalc.exe first.");
        var folder = TestAudio.TempFolder();
        // Binding port 0 lets the operating system choose a free port; the listener is stopped at
        // once so that the server can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";

        // Serialized with default options, so the property names stay as written here; the server
        // reads them with web defaults, which match names case-insensitively. Night Drive lists
        // Best Of before Highway, so the test can see which release the organizer picks.
        var catalog = new
        {
            recordings = new object[]
            {
                Recording(MorningLight, "Morning Light", Release(Sunrise, "Sunrise", "2003", "Album", "1")),
                Recording(NightDrive, "Night Drive", Release(BestOf, "Best Of", "1999", "Compilation", "7"), Release(Highway, "Highway", "2001", "Album", "2")),
            },
            fingerprints = new[]
            {
                Fingerprint("c0000000-0000-4000-8000-000000000011", TestAudio.WriteWav(Path.Combine(folder, "11.wav"), 11), MorningLight),
                Fingerprint("c0000000-0000-4000-8000-000000000014", TestAudio.WriteWav(Path.Combine(folder, "14.wav"), 14), NightDrive),
            },
            covers = new[] { new { release = Sunrise, contentType = "image/png", data = Convert.ToBase64String(Cover) } },
        };
        // The catalog sits in the temporary folder next to the generated audio; the server reads
        // it once, when it starts.
        var catalogPath = Path.Combine(folder, "catalog.json");
        File.WriteAllText(catalogPath, JsonSerializer.Serialize(catalog));

        // Runs the built stub DLL with dotnet; --urls sets the listening address and --catalog is
        // read through the server's configuration.
        var startInfo = new ProcessStartInfo("dotnet") { UseShellExecute = false };
        foreach (var argument in new[] { TestAudio.RepoPath("stubs", "EchoTag.Stubs", "bin", TestAudio.Configuration, "net10.0", "EchoTag.Stubs.dll"), "--urls", BaseUrl, "--catalog", catalogPath })
        {
            startInfo.ArgumentList.Add(argument);
        }

        // Lowers the server's default log level through the configuration environment variable, so
        // that only warnings and errors reach the console.
        startInfo.Environment["Logging__LogLevel__Default"] = "Warning";
        _process = Process.Start(startInfo)!;
        // Polls with TCP connects until the server accepts one.
        var started = Stopwatch.StartNew();
        while (true)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", port);
                break;
            }
            catch (SocketException) when (started.Elapsed < TimeSpan.FromSeconds(30) && !_process.HasExited)
            {
                Thread.Sleep(200);
            }
        }

        // Process-wide variables: the MusicBrainz client gets the /ws/2/ prefix, and the cover
        // fetch gets the bare base URL, under which the server maps /release/{id}/front.
        Environment.SetEnvironmentVariable("ECHOTAG_MUSICBRAINZ_URL", BaseUrl + "ws/2/");
        Environment.SetEnvironmentVariable("ECHOTAG_COVERART_URL", BaseUrl);
    }

    public string BaseUrl { get; }
    /// <summary>
    /// The route that the server maps for AcoustID lookups; pointing ProxyUrl anywhere else yields
    /// a 404.
    /// </summary>
    public string ProxyUrl => BaseUrl + "api/echotag/acoustid/lookup";
    public string FpcalcPath { get; }

    public void Dispose()
    {
        // Runs when xUnit disposes the class fixture after all of the class's tests.
        _process.Kill();
        _process.Dispose();
    }

    /// <summary>
    /// Runs fpcalc -json on the audio and keeps its duration and fingerprint; the server compares a
    /// query only with entries whose duration is within 7 seconds of it.
    /// </summary>
    private object Fingerprint(string id, string audioPath, string recordingId)
    {
        var fpcalc = Process.Start(new ProcessStartInfo(FpcalcPath, ["-json", audioPath]) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var output = JsonDocument.Parse(fpcalc.StandardOutput.ReadToEnd()).RootElement;
        fpcalc.WaitForExit();
        return new { id, duration = output.GetProperty("duration").GetDouble(), fingerprint = output.GetProperty("fingerprint").GetString(), recordings = new[] { recordingId } };
    }

    /// <summary>
    /// Both recordings credit the same artist, so an artist clause always matches "The Testers"
    /// whichever recording it is tested against.
    /// </summary>
    private static Dictionary<string, object> Recording(string id, string title, params object[] releases) => new()
    {
        ["id"] = id,
        ["title"] = title,
        ["length"] = 12000,
        ["artist-credit"] = new[] { new { name = "The Testers", artist = new { id = "d0000000-0000-4000-8000-000000000001", name = "The Testers" } } },
        ["releases"] = releases,
    };

    /// <summary>
    /// The release-group ID is the release ID with its first character replaced by "e". The track
    /// number is a string, and it becomes the two-digit prefix of the file name, as "2" becomes "02
    /// Night Drive.wav".
    /// </summary>
    private static Dictionary<string, object> Release(string id, string title, string date, string type, string number) => new()
    {
        ["id"] = id,
        ["title"] = title,
        ["status"] = "Official",
        ["date"] = date,
        ["release-group"] = new Dictionary<string, object> { ["id"] = "e" + id[1..], ["primary-type"] = type },
        ["media"] = new[] { new { position = 1, track = new[] { new { number } } } },
    };
}

public class OnlineOrganizerTests(StandInServer server) : IClassFixture<StandInServer>
{
    [Fact]
    public async Task OnlineOrganizeIdentifiesByFingerprintAndTextAndCopiesReviewedEdits()
    {
        var source = TestAudio.TempFolder();
        var output = TestAudio.TempFolder();
        // Same audio as the Morning Light catalog entry and no tags, so only the fingerprint can
        // identify it.
        TestAudio.WriteWav(Path.Combine(source, "fp.wav"), 11);
        // Its tags name Night Drive on Highway, so a text search can identify it.
        TestAudio.WriteTaggedWav(Path.Combine(source, "night.wav"), 12, "Night Drive", "The Testers", "Highway", 0);
        // Tags that match no catalog recording, so this file ends in review.
        var unknown = TestAudio.WriteTaggedWav(Path.Combine(source, "unknown.wav"), 13, "Nothing Like It", "Nobody", "Nowhere", 0);
        // Same audio as fp.wav, but it is passed as private at the next call, so its review item
        // shows NoMatch even though the audio is in the catalog.
        var kept = TestAudio.WriteWav(Path.Combine(source, "Voice Memo.wav"), 11);
        // Not audio at all: neither TagLib nor fpcalc can read it, yet its copy must not end the run.
        Directory.CreateDirectory(Path.Combine(source, "Rock"));
        var broken = Path.Combine(source, "Rock", "broken.mp3");
        File.WriteAllText(broken, "this is not an mp3 file");
        var organizer = new AudioLibraryOrganizer();

        var scan = organizer.Scan(TestAudio.Options(source, output, online: true, server.ProxyUrl, server.FpcalcPath));
        // The third argument is the set of files that the user marked private.
        var plan = await organizer.IdentifyAndExportConfidentAsync(scan, null, new HashSet<string> { kept });

        Assert.True(scan.Identification.FingerprintEnabled);
        // Two files are identified and copied (fp.wav and night.wav), and one is private (Voice
        // Memo.wav).
        Assert.Equal((2, 2, 1), (plan.IdentifiedFiles, plan.CopiedFiles, plan.PrivateFiles));
        var fingerprinted = TestAudio.ReadTag(Path.Combine(output, "The Testers", "Sunrise", "01 Morning Light.wav"));
        Assert.Equal(("Morning Light", "The Testers", StandInServer.MorningLight), (fingerprinted.Title, fingerprinted.FirstPerformer, fingerprinted.MusicBrainzTrackId));
        Assert.Equal(StandInServer.Cover, Assert.Single(fingerprinted.Pictures).Data.Data);
        // The release titled like the file's album wins over the earlier "Best Of".
        var searched = TestAudio.ReadTag(Path.Combine(output, "The Testers", "Highway", "02 Night Drive.wav"));
        Assert.Equal(StandInServer.Highway, searched.MusicBrainzReleaseId);
        // Order() sorts the paths ordinally, and the expected array is written in that sorted
        // order.
        Assert.Equal([broken, unknown, kept], plan.ReviewItems.Select(item => item.File.Path).Order());
        Assert.Equal(IdentificationOutcome.NoMatch, plan.ReviewItems.Single(item => item.File.Path == kept).Lookup!.Outcome);

        var edited = plan.ReviewItems.Single(item => item.File.Path == unknown);
        // Edits to a review item's Metadata decide where FinalizeRunAsync copies the file; Source
        // "Manual review" marks the item as reviewed.
        edited.Metadata = edited.Metadata with { Title = "Found Later", Artist = "Reviewer", AlbumArtist = "Reviewer", Album = "Edits", Track = 3, Source = "Manual review" };
        var unreadable = plan.ReviewItems.Single(item => item.File.Path == broken);
        unreadable.Metadata = unreadable.Metadata with { Source = "Manual review" };
        // With copyMatchedFiles true, the reviewed items are copied.
        var result = await organizer.FinalizeRunAsync(plan, copyMatchedFiles: true, null);

        // Four copies: the two confident files plus the two reviewed ones. The private memo is the
        // one file not copied.
        Assert.Equal((4, 2, 1), (result.CopiedFiles, result.ReviewedFiles, result.NotCopiedFiles));
        var reviewed = TestAudio.ReadTag(Path.Combine(output, "Reviewer", "Edits", "03 Found Later.wav"));
        Assert.Equal(("Found Later", "Reviewer", "Edits"), (reviewed.Title, reviewed.FirstPerformer, reviewed.Album));
        // Three .wav files: the two identified ones and the edited one. broken.mp3 is not counted,
        // and the memo is not copied.
        Assert.Equal(3, Directory.GetFiles(output, "*.wav", SearchOption.AllDirectories).Length);
        // The unreadable file is copied unchanged under the Unknown Artist and Unknown Album
        // folders, keeping its own file name.
        Assert.Equal("this is not an mp3 file", File.ReadAllText(Path.Combine(output, "Unknown Artist", "Unknown Album", "broken.mp3")));
        // A report row starts with the quoted source path relative to the source folder, then the
        // quoted destination relative to the output folder.
        Assert.Contains(File.ReadAllLines(result.ReportPath), line => line.StartsWith($"\"{Path.Combine("Rock", "broken.mp3")}\",\"{Path.Combine("Unknown Artist", "Unknown Album", "broken.mp3")}\","));
    }

    [Fact]
    public async Task LowFingerprintScoreGoesToReviewAndAnHttpErrorFailsOnlyItsFile()
    {
        var source = TestAudio.TempFolder();
        // The same audio as the catalog's for its first six seconds, then other tones.
        var partial = TestAudio.WriteWav(Path.Combine(source, "partial.wav"), 14, changeFromSecond: 6);
        TestAudio.WriteTaggedWav(Path.Combine(source, "night.wav"), 12, "Night Drive", "The Testers", "Highway", 0);
        var organizer = new AudioLibraryOrganizer();

        var lowScore = await organizer.IdentifyAndExportConfidentAsync(
            organizer.Scan(TestAudio.Options(source, TestAudio.TempFolder(), online: true, server.ProxyUrl, server.FpcalcPath)), null, new HashSet<string>());
        // The server maps no "missing" route, so every fingerprint lookup in this run gets HTTP
        // 404.
        var failed = await organizer.IdentifyAndExportConfidentAsync(
            organizer.Scan(TestAudio.Options(source, TestAudio.TempFolder(), online: true, server.BaseUrl + "missing", server.FpcalcPath)), null, new HashSet<string>());

        var low = Assert.Single(lowScore.ReviewItems);
        Assert.Equal((partial, IdentificationOutcome.LowConfidence), (low.File.Path, low.Lookup!.Outcome));
        // Some bits still agree, so the score stays above zero, but it falls below 0.85, the
        // default minimum confidence shown in SettingsTests.
        Assert.InRange(low.Lookup.Score!.Value, 0.2, 0.85);
        Assert.Equal(1, lowScore.LowConfidenceFiles);
        var failure = Assert.Single(failed.ReviewItems);
        Assert.Equal((partial, IdentificationOutcome.Failed, "AcoustID returned HTTP 404."), (failure.File.Path, failure.Lookup!.Outcome, failure.Lookup.Message));
        // night.wav is still copied, and the run records a single lookup warning.
        Assert.Equal(1, failed.CopiedFiles);
        Assert.Contains("HTTP 404", Assert.Single(failed.LookupWarnings));
    }
}
