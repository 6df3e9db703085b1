/*
 * Exercises AudioLibraryOrganizer with no server: an offline run from scan to report, what a scan
 * reports about ignored files, privacy candidates and unreadable tags, a private file whose review
 * is cancelled, and the check that decides whether one path is the same as or inside another. Runs
 * with online: true pass no proxy URL or fpcalc path here, and the scan then reports text lookup
 * only along with a warning about fpcalc.
 */
using EchoTag.Services;

namespace EchoTag.Tests;

public class OrganizerTests
{
    [Fact]
    public async Task OfflineOrganizeCopiesIntoAlbumFoldersWithTagsAndReport()
    {
        var root = TestAudio.TempFolder();
        var source = Path.Combine(root, "source");
        var output = Path.Combine(root, "output");
        TestAudio.WriteTaggedWav(Path.Combine(source, "a", "one.wav"), 1, "First Song", "Artist A", "Album X", 1, seconds: 2);
        TestAudio.WriteTaggedWav(Path.Combine(source, "a", "two.wav"), 2, "Second Song", "Artist A", "Album X", 2, seconds: 2);
        // No tags, so it lands under Unknown Artist and Unknown Album and keeps its own file name.
        TestAudio.WriteWav(Path.Combine(source, "untitled take.wav"), 3, seconds: 2);
        File.WriteAllText(Path.Combine(source, "notes.txt"), "not audio");
        // Hashes every source file, so that the last assertion can prove that the run changed
        // nothing in the source folder.
        var before = Snapshot(source);
        var organizer = new AudioLibraryOrganizer();
        var progress = new TestAudio.ProgressLog();

        var scan = organizer.Scan(TestAudio.Options(source, output, online: false));
        var plan = await organizer.IdentifyAndExportConfidentAsync(scan, progress, new HashSet<string>());
        var result = await organizer.FinalizeRunAsync(plan, copyMatchedFiles: true, progress);

        // Four files were found; three are audio, and notes.txt is the one ignored.
        Assert.Equal((4, 3, 1), (scan.TotalFiles, scan.AudioFiles.Count, scan.IgnoredFiles));
        Assert.False(scan.Identification.TextLookupEnabled);
        Assert.Empty(plan.ReviewItems);
        // One progress report per audio file, each carrying the running count of finished files.
        Assert.Equal([1, 2, 3], progress.Reports.Select(report => report.CompletedFiles));
        Assert.Equal(3, result.CopiedFiles);
        var first = TestAudio.ReadTag(Path.Combine(output, "Artist A", "Album X", "01 First Song.wav"));
        Assert.Equal(("First Song", "Artist A", 1u), (first.Title, first.FirstPerformer, first.Track));
        Assert.True(File.Exists(Path.Combine(output, "Artist A", "Album X", "02 Second Song.wav")));
        Assert.True(File.Exists(Path.Combine(output, "Unknown Artist", "Unknown Album", "untitled take.wav")));
        var report = File.ReadAllLines(result.ReportPath);
        // One more line than the three copied files.
        Assert.Equal(4, report.Length);
        // The third field is "Offline", the metadata source when no lookup runs.
        Assert.Contains(report, line => line.StartsWith($"\"{Path.Combine("a", "one.wav")}\",\"{Path.Combine("Artist A", "Album X", "01 First Song.wav")}\",\"Offline\""));
        Assert.Equal(before, Snapshot(source));
    }

    [Fact]
    public void ScanGroupsIgnoredFilesFlagsPrivacyCandidatesAndWarnsOnUnreadableTags()
    {
        var source = TestAudio.TempFolder();
        // Flagged for the "voice memo" in its name.
        TestAudio.WriteTaggedWav(Path.Combine(source, "Voice Memo 12.wav"), 1, "Memo", "Me", "Notes", 0, seconds: 1);
        // Flagged because its name has the form of a date and time.
        TestAudio.WriteTaggedWav(Path.Combine(source, "20240131_101500.wav"), 2, "Clip", "Me", "Notes", 0, seconds: 1);
        TestAudio.WriteTaggedWav(Path.Combine(source, "Recall.wav"), 3, "Recall", "Band", "Record", 1, seconds: 1);
        // No tags at all, so it is flagged for having no artist and no album.
        TestAudio.WriteWav(Path.Combine(source, "Some Song.wav"), 4, seconds: 1);
        // Unreadable, so it is both a privacy candidate and the one metadata warning, and its
        // title falls back to the file name without its extension.
        File.WriteAllText(Path.Combine(source, "broken.mp3"), "this is not an mp3 file");
        File.WriteAllText(Path.Combine(source, "a.txt"), "");
        File.WriteAllText(Path.Combine(source, "b.TXT"), "");
        File.WriteAllText(Path.Combine(source, "cover.jpg"), "");
        File.WriteAllText(Path.Combine(source, "README"), "");

        var scan = new AudioLibraryOrganizer().Scan(TestAudio.Options(source, TestAudio.TempFolder(), online: true));

        // Extensions are grouped case-insensitively, so a.txt and b.TXT form one ".txt" group of
        // 2; groups run from most files to fewest.
        Assert.Equal([new IgnoredFileGroup(".txt", 2), new IgnoredFileGroup("(no extension)", 1), new IgnoredFileGroup(".jpg", 1)], scan.IgnoredFileGroups);
        var reasons = scan.PrivacyCandidates.ToDictionary(candidate => candidate.FileName, candidate => string.Join(" ", candidate.Reasons));
        // Recall.wav has a title, an artist and an album, and it is not among the candidates.
        Assert.Equal(["20240131_101500.wav", "broken.mp3", "Some Song.wav", "Voice Memo 12.wav"], reasons.Keys.Order(StringComparer.OrdinalIgnoreCase));
        Assert.Contains("voice memo", reasons["Voice Memo 12.wav"]);
        Assert.Contains("date and time", reasons["20240131_101500.wav"]);
        Assert.Contains("no artist and no album", reasons["Some Song.wav"]);
        var broken = Assert.Single(scan.MetadataWarnings);
        Assert.StartsWith("broken.mp3", broken);
        Assert.Equal("broken", scan.AudioFiles.Single(file => file.Path.EndsWith("broken.mp3")).Metadata.Title);
        Assert.Contains("could not be read", scan.BuildSummary());
        Assert.Equal("Online text lookup only", scan.Identification.ModeLabel);
        Assert.Contains("fpcalc", scan.Identification.Warning);
    }

    [Fact]
    public async Task PrivateFileGoesToReviewAndCancelledReviewCopiesNoneButWritesReport()
    {
        var source = TestAudio.TempFolder();
        var output = TestAudio.TempFolder();
        var path = TestAudio.WriteTaggedWav(Path.Combine(source, "Interview.wav"), 1, "Talk", "Me", "Notes", 0, seconds: 1);
        var organizer = new AudioLibraryOrganizer();
        var scan = organizer.Scan(TestAudio.Options(source, output, online: true));

        // The only file is marked private, so it goes to review and nothing is identified.
        var plan = await organizer.IdentifyAndExportConfidentAsync(scan, null, new HashSet<string> { path });
        // copyMatchedFiles false plays the part of a cancelled review.
        var result = await organizer.FinalizeRunAsync(plan, copyMatchedFiles: false, null);

        var item = Assert.Single(plan.ReviewItems);
        Assert.Equal(IdentificationOutcome.NoMatch, item.Lookup!.Outcome);
        Assert.Contains("private", item.Lookup.Message);
        Assert.Equal((1, 0), (plan.PrivateFiles, plan.CopiedFiles));
        Assert.Equal(0, result.CopiedFiles);
        // The report is still written, and it is the only file in the output folder.
        Assert.Equal([result.ReportPath], Directory.GetFiles(output, "*", SearchOption.AllDirectories));
        // One line more than the single file.
        Assert.Equal(2, File.ReadAllLines(result.ReportPath).Length);
    }

    [Fact]
    public void OutputInsideTheSourceIsTheSameOrChildPath()
    {
        var source = Path.Combine(Path.GetTempPath(), "Music");

        Assert.True(AudioLibraryOrganizer.IsSameOrChildPath(source, source));
        Assert.True(AudioLibraryOrganizer.IsSameOrChildPath(source, Path.Combine(source, "Organized")));
        // A trailing separator and a difference in case still count as the same path.
        Assert.True(AudioLibraryOrganizer.IsSameOrChildPath(source + Path.DirectorySeparatorChar, Path.Combine(source.ToUpperInvariant(), "Organized")));
        // The root of a path contains every path on it.
        Assert.True(AudioLibraryOrganizer.IsSameOrChildPath(Path.GetPathRoot(source)!, source));
        // "Music2" only shares a prefix with "Music", so it is not a child; the match has to end
        // at a separator.
        Assert.False(AudioLibraryOrganizer.IsSameOrChildPath(source, source + "2"));
        // A parent is not inside its own child.
        Assert.False(AudioLibraryOrganizer.IsSameOrChildPath(Path.Combine(source, "Organized"), source));
    }

    /// <summary>
    /// Maps each file's full path to the hex SHA-256 of its contents, so a changed, added or
    /// removed file makes the dictionaries differ.
    /// </summary>
    private static Dictionary<string, string> Snapshot(string folder)
        => Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
            .ToDictionary(path => path, path => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(path))));
}
