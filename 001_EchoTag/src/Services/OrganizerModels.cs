/*
 * Immutable records carry scan options, per-file metadata and scan results between the organizer
 * and its reports. LibraryScan gathers the options, the audio items, ignored-file counts by
 * extension, size and time totals, free space, identification availability, privacy candidates and
 * tag-read warnings. BuildSummary turns these into a multi-line text report. It formats byte
 * counts with AudioLibraryOrganizer.FormatBytes and the time estimate with TimeEstimate.Format.
 */
using System.Text;

namespace EchoTag.Services;

public sealed record TrackMetadata(
    string Title,
    string Artist,
    string AlbumArtist,
    string Album,
    uint Track,
    uint Disc,
    uint Year,
    string MusicBrainzTrackId,
    string MusicBrainzReleaseId,
    string MusicBrainzReleaseGroupId,
    string MusicBrainzArtistId,
    string MusicBrainzReleaseArtistId,
    string Source);

/// <summary>
/// The proxy URL and fpcalc path may be null; the scan then describes which lookups remain.
/// </summary>
public sealed record OrganizerOptions(
    string SourceFolder,
    string OutputFolder,
    string? AcoustIdProxyUrl,
    string? FpcalcPath,
    double MinimumConfidence,
    bool OnlineLookupsEnabled,
    bool ReportsUseFullPaths);

/// <summary>
/// Metadata holds the file's own tags, with file-name and "Unknown" fallbacks where a tag is
/// missing or unreadable.
/// </summary>
public sealed record AudioFileItem(
    string Path,
    string RelativePath,
    long SizeBytes,
    TimeSpan? Duration,
    TrackMetadata Metadata);

/// <summary>
/// Count of skipped files sharing one extension; BuildSummary prints each group as "extension
/// (count)", joined by commas.
/// </summary>
public sealed record IgnoredFileGroup(string Extension, int Count);

/// <summary>
/// Reasons lists why the file was flagged; the summary reports only how many candidates there are.
/// </summary>
public sealed record PrivacyCandidate(
    string Path,
    string FileName,
    string Extension,
    TimeSpan? Duration,
    IReadOnlyList<string> Reasons);

public sealed record ArtworkImage(byte[] Data, string MimeType);

public sealed record LibraryScan(
    OrganizerOptions Options,
    string SourceFolder,
    string OutputFolder,
    int TotalFiles,
    IReadOnlyList<AudioFileItem> AudioFiles,
    int IgnoredFiles,
    IReadOnlyList<IgnoredFileGroup> IgnoredFileGroups,
    long TotalBytes,
    TimeSpan TotalDuration,
    long? AvailableBytes,
    TimeEstimate EstimatedTime,
    IdentificationAvailability Identification,
    IReadOnlyList<PrivacyCandidate> PrivacyCandidates,
    IReadOnlyList<string> MetadataWarnings)
{
    /// <summary>
    /// Unknown free space counts as enough. A known value must strictly exceed TotalBytes, so 500
    /// free bytes against 500 needed gives false.
    /// </summary>
    public bool HasEnoughSpace => AvailableBytes is null || AvailableBytes.Value > TotalBytes;
    public string EstimatedTimeLabel => EstimatedTime.Format();

    public string BuildSummary()
    {
        var builder = new StringBuilder();
        builder.AppendLine($"Scanned {TotalFiles:N0} total file(s).");
        builder.AppendLine($"Found {AudioFiles.Count:N0} supported audio file(s) to process.");
        builder.AppendLine($"Ignored {IgnoredFiles:N0} unsupported/non-audio file(s).");
        builder.AppendLine($"Output size estimate: {AudioLibraryOrganizer.FormatBytes(TotalBytes)}.");
        builder.AppendLine($"Process time estimate: {EstimatedTimeLabel}.");
        builder.AppendLine($"Mode: {Identification.ModeLabel}.");
        // The free-space line is left out entirely when free space could not be measured.
        if (AvailableBytes is not null)
            builder.AppendLine($"Output drive free space: {AudioLibraryOrganizer.FormatBytes(AvailableBytes.Value)}.");
        if (!string.IsNullOrWhiteSpace(Identification.Warning))
            builder.AppendLine($"Identification note: {Identification.Warning}");

        if (IgnoredFileGroups.Count > 0)
            builder.AppendLine($"Ignored file types: {string.Join(", ", IgnoredFileGroups.Select(group => $"{group.Extension} ({group.Count:N0})"))}.");
        // The candidate count appears only when online lookups are enabled and at least one
        // candidate exists.
        if (Options.OnlineLookupsEnabled && PrivacyCandidates.Count > 0)
            builder.AppendLine($"{PrivacyCandidates.Count:N0} audio file(s) may be personal recordings and will be reviewed before online lookup.");
        if (MetadataWarnings.Count > 0)
        {
            // The blank line sets the tag-warning count apart from the main summary lines.
            builder.AppendLine();
            builder.AppendLine($"{MetadataWarnings.Count:N0} file(s) could not be read as tags and will use filename fallbacks.");
        }
        // TrimEnd removes the line break left by the last AppendLine, so the summary ends on text.
        return builder.ToString().TrimEnd();
    }
}
