/*
 * Holds the results of planning and running a library-organizing pass. A plan keeps per-file
 * items, each with its lookup result, its editable metadata and artwork, and the counts of each
 * outcome. A run result keeps copy counts and the path of the run report. Both build multi-line
 * summaries for display. A time estimate formats a fast-to-slow duration range, and the progress
 * records carry completed and total counts during copying and organizing.
 */
using System.IO;

namespace EchoTag.Services;

public sealed record OrganizationPlan(
    LibraryScan Scan,
    IReadOnlyList<OrganizationPlanItem> Items,
    int IdentifiedFiles,
    int LowConfidenceFiles,
    int NoMatchFiles,
    int PrivateFiles,
    IReadOnlyList<string> LookupWarnings,
    int CopiedFiles)
{
    /// <summary>
    /// The list is filtered again on every access and comes back as a new list each time, so
    /// callers should read it once and keep it.
    /// </summary>
    public IReadOnlyList<OrganizationPlanItem> ReviewItems =>
        Items.Where(item => item.RequiresReview).ToList();

    public string BuildSummary()
    {
        var builder = new System.Text.StringBuilder();
        builder.AppendLine($"Identified {IdentifiedFiles:N0} file(s) from MusicBrainz/AcoustID.");
        if (LowConfidenceFiles > 0)
            builder.AppendLine($"{LowConfidenceFiles:N0} low-confidence match(es) need review.");
        if (NoMatchFiles > 0)
            builder.AppendLine($"{NoMatchFiles:N0} file(s) had no usable database match.");
        if (PrivateFiles > 0)
            builder.AppendLine($"{PrivateFiles:N0} file(s) skipped online lookup for privacy.");

        var reviewCount = ReviewItems.Count;
        if (reviewCount > 0)
            builder.AppendLine($"{reviewCount:N0} file(s) will be shown for manual review before export.");

        // The last AppendLine leaves a trailing newline, and TrimEnd removes it so the summary
        // ends on text.
        return builder.ToString().TrimEnd();
    }
}

public sealed class OrganizationPlanItem
{
    public OrganizationPlanItem(
        AudioFileItem file,
        IdentificationLookup? lookup,
        TrackMetadata metadata,
        ArtworkImage? artwork)
    {
        File = file;
        Lookup = lookup;
        Metadata = metadata;
        Artwork = artwork;
    }

    public AudioFileItem File { get; }
    public IdentificationLookup? Lookup { get; }
    /// <summary>
    /// Metadata and Artwork can be set so that review can replace them after construction, while
    /// File and Lookup stay fixed.
    /// </summary>
    public TrackMetadata Metadata { get; set; }
    public ArtworkImage? Artwork { get; set; }
    public bool RemoveArtwork { get; set; }
    /// <summary>
    /// Where the copy was written; null while the file has not been exported.
    /// </summary>
    public string? ExportedPath { get; set; }
    /// <summary>
    /// Only a present lookup whose outcome is not Matched needs review; a null Lookup never
    /// requires review, so items that skipped online lookup are not shown.
    /// </summary>
    public bool RequiresReview => Lookup is { Outcome: not IdentificationOutcome.Matched };
    /// <summary>
    /// A manual review is detected only by a case-insensitive "Manual review" prefix on Source, so
    /// any review step must set Source that way to be counted.
    /// </summary>
    public bool WasManuallyReviewed =>
        Metadata.Source.StartsWith("Manual review", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// CopiedFiles counts every file copied in the run, the confident exports included.
/// </summary>
public sealed record OrganizationRunResult(int CopiedFiles, int ReviewedFiles, int NotCopiedFiles, string ReportPath)
{
    public string BuildSummary()
    {
        var builder = new System.Text.StringBuilder();
        builder.AppendLine($"Copied {CopiedFiles:N0} file(s) to the output folder.");
        if (ReviewedFiles > 0)
            builder.AppendLine($"{ReviewedFiles:N0} of them were manually reviewed.");
        if (NotCopiedFiles > 0)
            builder.AppendLine($"{NotCopiedFiles:N0} unresolved file(s) were not copied.");
        builder.AppendLine($"Run report: {ReportPath}");
        // As in the plan summary, trimming drops the final newline after the report path.
        return builder.ToString().TrimEnd();
    }
}

public sealed record IdentificationAvailability(
    bool TextLookupEnabled,
    bool FingerprintEnabled,
    string ModeLabel,
    string? FpcalcPath,
    Uri? AcoustIdProxyUri,
    string? Warning);

public sealed record TimeEstimate(TimeSpan Fast, TimeSpan Slow)
{
    public string Format()
    {
        // When both ends are zero, this returns one plain phrase instead of "0 sec to 0 sec".
        if (Fast == TimeSpan.Zero && Slow == TimeSpan.Zero)
            return "0 seconds";

        return $"{FormatDuration(Fast)} to {FormatDuration(Slow)}";
    }

    private static string FormatDuration(TimeSpan duration)
    {
        // Seconds and minutes round up, while hours keep one decimal: 30.2 seconds gives "31 sec",
        // 90 seconds gives "2 min", and 90 minutes gives "1.5 hr".
        if (duration.TotalMinutes < 1)
            return $"{Math.Ceiling(duration.TotalSeconds):N0} sec";
        if (duration.TotalHours < 1)
            return $"{Math.Ceiling(duration.TotalMinutes):N0} min";
        return $"{duration.TotalHours:N1} hr";
    }
}

public sealed record CopyProgress(int CompletedFiles, int TotalFiles, string? Message);

public sealed record OrganizationProgress(
    int CompletedFiles,
    int TotalFiles,
    int ExportedFiles,
    int ReviewFiles,
    string? Message);
