/*
 * Posts an audio fingerprint and its duration as JSON to an AcoustID proxy, then turns the reply
 * either into a list of MusicBrainz recording IDs or into a TrackMetadata record. Both public
 * lookups send through PostLookupAsync, which lets one request run at a time and keeps at least
 * 350 ms between them using a shared last-request timestamp. Once the HTTP status succeeds and the
 * body's status is "ok", the highest-scoring result is checked against the confidence threshold.
 * ParseRecordingIds then collects recording IDs, while ParseLookup hands recordings to
 * BuildMetadata. BuildMetadata picks a release, release group and track position, and falls back
 * to the caller's existing values field by field. Small JSON helpers return null for missing
 * properties and accept numbers written as strings.
 */
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace EchoTag.Services;

/// <summary>AcoustID lookup through a proxy endpoint.</summary>
public sealed class AcoustIdClient
{
    /// <summary>
    /// The gap is measured from when the previous response arrived, not from when it was sent,
    /// because _lastRequestAt is set after PostAsync returns.
    /// </summary>
    internal static readonly TimeSpan MinimumRequestSpacing = TimeSpan.FromMilliseconds(350);
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };
    /// <summary>
    /// One client serves every lookup on this instance, and the 45 second timeout applies to each
    /// POST.
    /// </summary>
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(45) };
    /// <summary>
    /// A single slot means only one PostLookupAsync reads and updates _lastRequestAt at a time, so
    /// two concurrent lookups cannot both skip the delay.
    /// </summary>
    private readonly SemaphoreSlim _requestGate = new(1, 1);
    /// <summary>
    /// Starting at MinValue makes the first elapsed time huge, so the first request never waits.
    /// </summary>
    private DateTimeOffset _lastRequestAt = DateTimeOffset.MinValue;

    /// <summary>
    /// Asks only for recording IDs, so the reply carries no release or track details. A non-success
    /// HTTP status or a status other than "ok" becomes a Failed outcome with no score.
    /// </summary>
    public async Task<AcoustIdRecordingLookup> LookupRecordingIdsAsync(Uri proxyUri, int durationSeconds, string fingerprint, double minimumConfidence, CancellationToken cancellationToken = default)
    {
        // The response is disposed when this method returns; PostLookupAsync hands ownership to
        // the caller.
        using var response = await PostLookupAsync(proxyUri, durationSeconds, fingerprint, "recordingids compress", cancellationToken);
        var json = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            return new AcoustIdRecordingLookup(IdentificationOutcome.Failed, null, null, Array.Empty<string>(), $"AcoustID returned HTTP {(int)response.StatusCode}.");
        }

        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // A missing status field gives null here, which counts as a failure just like an explicit
        // error status.
        if (!string.Equals(GetString(root, "status"), "ok", StringComparison.OrdinalIgnoreCase))
        {
            // Uses the proxy's error.message when present, otherwise a generic message.
            var error = TryGetErrorMessage(root) ?? "AcoustID lookup failed.";
            return new AcoustIdRecordingLookup(IdentificationOutcome.Failed, null, null, Array.Empty<string>(), error);
        }

        return ParseRecordingIds(root, minimumConfidence);
    }

    /// <summary>
    /// Requests recordings with their release groups, releases and tracks so BuildMetadata can fill
    /// album, year and track position. Any field the reply lacks keeps its value from
    /// fallbackMetadata.
    /// </summary>
    public async Task<IdentificationLookup> LookupAsync(Uri proxyUri, int durationSeconds, string fingerprint, TrackMetadata fallbackMetadata, double minimumConfidence, CancellationToken cancellationToken = default)
    {
        using var response = await PostLookupAsync(proxyUri, durationSeconds, fingerprint, "recordings releasegroups releases tracks compress", cancellationToken);
        var json = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            return new IdentificationLookup(IdentificationOutcome.Failed, null, null, $"AcoustID returned HTTP {(int)response.StatusCode}.");
        }

        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (!string.Equals(GetString(root, "status"), "ok", StringComparison.OrdinalIgnoreCase))
        {
            var error = TryGetErrorMessage(root) ?? "AcoustID lookup failed.";
            return new IdentificationLookup(IdentificationOutcome.Failed, null, null, error);
        }

        return ParseLookup(root, fallbackMetadata, minimumConfidence);
    }

    private async Task<HttpResponseMessage> PostLookupAsync(Uri proxyUri, int durationSeconds, string fingerprint, string meta, CancellationToken cancellationToken)
    {
        // Waiting happens before the try block, so a cancellation while queued throws without
        // releasing a slot it never took.
        await _requestGate.WaitAsync(cancellationToken);
        try
        {
            // Example: if the last response arrived 100 ms ago, elapsed is 100 ms and the delay is
            // 250 ms. If 400 ms have passed, there is no delay.
            var elapsed = DateTimeOffset.UtcNow - _lastRequestAt;
            if (elapsed < MinimumRequestSpacing)
            {
                await Task.Delay(MinimumRequestSpacing - elapsed, cancellationToken);
            }

            // The body is a flat object with the duration in seconds, the fingerprint text and the
            // space-separated meta list.
            var payload = JsonSerializer.Serialize(new Dictionary<string, object>
            {
                ["duration"] = durationSeconds,
                ["fingerprint"] = fingerprint,
                ["meta"] = meta
            }, JsonOptions);
            using var content = new StringContent(payload, Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync(proxyUri, content, cancellationToken);
            // Runs only when PostAsync returns. If the POST throws, the timestamp stays at the
            // previous request.
            _lastRequestAt = DateTimeOffset.UtcNow;
            return response;
        }
        finally
        {
            // Releasing in finally keeps a failed or cancelled request from blocking every later
            // lookup.
            _requestGate.Release();
        }
    }

    private static IdentificationLookup ParseLookup(JsonElement root, TrackMetadata fallbackMetadata, double minimumConfidence)
    {
        if (!root.TryGetProperty("results", out var resultsElement) || resultsElement.ValueKind != JsonValueKind.Array)
        {
            return new IdentificationLookup(IdentificationOutcome.NoMatch, null, null, "AcoustID returned no results.");
        }

        // A missing or unparseable score counts as 0. OrderByDescending is stable, so tied scores
        // keep array order and the earlier result wins. An empty array gives null.
        var bestResult = resultsElement.EnumerateArray()
            .Select(result => new { Element = result, Score = GetDouble(result, "score") ?? 0 })
            .OrderByDescending(result => result.Score)
            .FirstOrDefault();

        // Covers both an empty results array and a best score of zero or below.
        if (bestResult is null || bestResult.Score <= 0)
        {
            return new IdentificationLookup(IdentificationOutcome.NoMatch, null, null, "No AcoustID match.");
        }

        // Example: with a threshold of 0.5 and a best score of 0.42, the outcome is LowConfidence
        // carrying 0.42 and no metadata.
        if (bestResult.Score < minimumConfidence)
        {
            return new IdentificationLookup(IdentificationOutcome.LowConfidence, bestResult.Score, null, $"Best AcoustID score {bestResult.Score:0.00} is below the configured threshold.");
        }

        // Only the best result's recordings are used. Lower-scoring results are ignored even if
        // they list recordings.
        if (!bestResult.Element.TryGetProperty("recordings", out var recordingsElement) || recordingsElement.ValueKind != JsonValueKind.Array)
        {
            return new IdentificationLookup(IdentificationOutcome.NoMatch, bestResult.Score, null, "AcoustID returned no linked MusicBrainz recording.");
        }

        // BuildMetadata as shown always returns a record, so the first recording in the array
        // decides the match. The trailing NoMatch is reached only when the recordings array is
        // empty.
        foreach (var recording in recordingsElement.EnumerateArray())
        {
            var metadata = BuildMetadata(bestResult.Element, recording, fallbackMetadata);
            if (metadata is not null)
            {
                return new IdentificationLookup(IdentificationOutcome.Matched, bestResult.Score, metadata, $"Matched {metadata.Artist} - {metadata.Title} ({bestResult.Score:0.00}).");
            }
        }

        return new IdentificationLookup(IdentificationOutcome.NoMatch, bestResult.Score, null, "AcoustID result did not contain usable metadata.");
    }

    /// <summary>
    /// Applies the same best-result and threshold checks as ParseLookup. It also keeps the AcoustID
    /// result id, which is returned even for low-confidence and no-recording outcomes.
    /// </summary>
    private static AcoustIdRecordingLookup ParseRecordingIds(JsonElement root, double minimumConfidence)
    {
        if (!root.TryGetProperty("results", out var resultsElement) || resultsElement.ValueKind != JsonValueKind.Array)
        {
            return new AcoustIdRecordingLookup(IdentificationOutcome.NoMatch, null, null, Array.Empty<string>(), "AcoustID returned no results.");
        }

        var bestResult = resultsElement.EnumerateArray()
            .Select(result => new { Element = result, Score = GetDouble(result, "score") ?? 0, AcoustId = GetString(result, "id") })
            .OrderByDescending(result => result.Score)
            .FirstOrDefault();

        if (bestResult is null || bestResult.Score <= 0)
        {
            return new AcoustIdRecordingLookup(IdentificationOutcome.NoMatch, null, null, Array.Empty<string>(), "No AcoustID match.");
        }

        if (bestResult.Score < minimumConfidence)
        {
            return new AcoustIdRecordingLookup(IdentificationOutcome.LowConfidence, bestResult.Score, bestResult.AcoustId, Array.Empty<string>(), $"Best AcoustID score {bestResult.Score:0.00} is below the configured threshold.");
        }

        if (!bestResult.Element.TryGetProperty("recordings", out var recordingsElement) || recordingsElement.ValueKind != JsonValueKind.Array)
        {
            return new AcoustIdRecordingLookup(IdentificationOutcome.NoMatch, bestResult.Score, bestResult.AcoustId, Array.Empty<string>(), "AcoustID returned no linked MusicBrainz recording.");
        }

        // Blank or missing ids are dropped and case-only duplicates collapse to the first
        // spelling. Example: "A", "a", " " gives ["A"].
        var recordingIds = recordingsElement.EnumerateArray()
            .Select(recording => GetString(recording, "id"))
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (recordingIds.Count == 0)
        {
            return new AcoustIdRecordingLookup(IdentificationOutcome.NoMatch, bestResult.Score, bestResult.AcoustId, Array.Empty<string>(), "AcoustID result did not contain MusicBrainz recording IDs.");
        }

        return new AcoustIdRecordingLookup(
            IdentificationOutcome.Matched,
            bestResult.Score,
            bestResult.AcoustId,
            recordingIds,
            $"AcoustID matched {recordingIds.Count:N0} MusicBrainz recording candidate(s).");
    }

    /// <summary>
    /// Each field prefers AcoustID data, then the fallback record. The result is a copy of
    /// fallback, so any property not listed below keeps its fallback value.
    /// </summary>
    private static TrackMetadata? BuildMetadata(JsonElement acoustIdResult, JsonElement recording, TrackMetadata fallback)
    {
        var recordingId = GetString(recording, "id");
        // FirstNonEmpty returns "Unknown" when both candidates are blank, so title is never empty.
        var title = FirstNonEmpty(GetString(recording, "title"), fallback.Title);

        // Names from every recording artist are joined with " & ", while the artist ID comes only
        // from the first artist entry that has an id.
        var artist = FirstNonEmpty(NamesFromArray(recording, "artists"), fallback.Artist);
        var artistId = FirstIdFromArray(recording, "artists") ?? fallback.MusicBrainzArtistId;

        var release = ChooseRelease(recording, fallback.Album);
        var releaseGroup = ChooseReleaseGroup(recording);
        var trackInfo = FindTrackInfo(recording, release, recordingId);

        // Album title order is the chosen release, then the chosen release group, then the
        // fallback, then "Unknown".
        var album = FirstNonEmpty(release.HasValue ? GetString(release.Value, "title") : null, releaseGroup.HasValue ? GetString(releaseGroup.Value, "title") : null, fallback.Album);
        // Because artist is never blank, fallback.AlbumArtist is only reached when artist itself
        // came from fallback; in effect the track artist stands in whenever the release has no
        // named artists.
        var albumArtist = FirstNonEmpty(release.HasValue ? NamesFromArray(release.Value, "artists") : null, artist, fallback.AlbumArtist);
        var releaseArtistId = release.HasValue ? FirstIdFromArray(release.Value, "artists") ?? fallback.MusicBrainzReleaseArtistId : fallback.MusicBrainzReleaseArtistId;
        // The year comes from the first four characters of the release date. An unparseable date
        // keeps fallback.Year.
        var year = release.HasValue ? ParseYear(GetString(release.Value, "date")) ?? fallback.Year : fallback.Year;

        // A track or disc of 0 means the position was not found, so the fallback number is kept
        // instead.
        return fallback with
        {
            Title = title,
            Artist = artist,
            AlbumArtist = albumArtist,
            Album = album,
            Track = trackInfo.Track > 0 ? trackInfo.Track : fallback.Track,
            Disc = trackInfo.Disc > 0 ? trackInfo.Disc : fallback.Disc,
            Year = year,
            MusicBrainzTrackId = recordingId ?? fallback.MusicBrainzTrackId,
            MusicBrainzReleaseId = release.HasValue ? GetString(release.Value, "id") ?? fallback.MusicBrainzReleaseId : fallback.MusicBrainzReleaseId,
            MusicBrainzReleaseGroupId = releaseGroup.HasValue ? GetString(releaseGroup.Value, "id") ?? fallback.MusicBrainzReleaseGroupId : fallback.MusicBrainzReleaseGroupId,
            MusicBrainzArtistId = artistId,
            MusicBrainzReleaseArtistId = releaseArtistId,
            Source = $"AcoustID {GetString(acoustIdResult, "id")}"
        };
    }

    /// <summary>
    /// Picks the release whose title equals the local album name, ignoring case. Otherwise it picks
    /// by status and date; it returns null when there are no releases.
    /// </summary>
    private static JsonElement? ChooseRelease(JsonElement recording, string fallbackAlbum)
    {
        if (!recording.TryGetProperty("releases", out var releasesElement) || releasesElement.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var releases = releasesElement.EnumerateArray().ToList();
        if (releases.Count == 0)
        {
            return null;
        }

        // "Unknown Album" is treated as no local album name, so it cannot match a release title.
        if (!string.IsNullOrWhiteSpace(fallbackAlbum) && !string.Equals(fallbackAlbum, "Unknown Album", StringComparison.OrdinalIgnoreCase))
        {
            var exactLocalMatch = releases.FirstOrDefault(release => string.Equals(GetString(release, "title"), fallbackAlbum, StringComparison.OrdinalIgnoreCase));
            // FirstOrDefault over JsonElement yields default(JsonElement), whose ValueKind is
            // Undefined, when nothing matched.
            if (exactLocalMatch.ValueKind != JsonValueKind.Undefined)
            {
                return exactLocalMatch;
            }
        }

        // Official releases sort first, then the earliest year; undated releases sort as
        // uint.MaxValue, i.e. last. Example: Bootleg 1990, Official undated, Official 2001 picks
        // Official 2001.
        return releases
            .OrderByDescending(release => string.Equals(GetString(release, "status"), "Official", StringComparison.OrdinalIgnoreCase))
            .ThenBy(release => ParseYear(GetString(release, "date")) ?? uint.MaxValue)
            .First();
    }

    /// <summary>
    /// Prefers a group typed "Album". Otherwise it keeps the first group in array order.
    /// </summary>
    private static JsonElement? ChooseReleaseGroup(JsonElement recording)
    {
        if (!recording.TryGetProperty("releasegroups", out var groupsElement) || groupsElement.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var groups = groupsElement.EnumerateArray().ToList();
        if (groups.Count == 0)
        {
            return null;
        }

        return groups
            .OrderByDescending(group => string.Equals(GetString(group, "type"), "Album", StringComparison.OrdinalIgnoreCase))
            .First();
    }

    /// <summary>
    /// First searches the chosen release's mediums for a track whose recording id matches. Then it
    /// falls back to the recording's own track list. Position 0 means unknown.
    /// </summary>
    private static TrackPosition FindTrackInfo(JsonElement recording, JsonElement? release, string? recordingId)
    {
        if (release.HasValue && release.Value.TryGetProperty("mediums", out var mediumsElement) && mediumsElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var medium in mediumsElement.EnumerateArray())
            {
                // A medium without a readable position gives disc 0, which BuildMetadata replaces
                // with the fallback disc.
                var disc = GetUInt(medium, "position") ?? 0;
                if (medium.TryGetProperty("tracks", out var tracksElement) && tracksElement.ValueKind == JsonValueKind.Array)
                {
                    foreach (var track in tracksElement.EnumerateArray())
                    {
                        var trackRecordingId = track.TryGetProperty("recording", out var recordingElement) ? GetString(recordingElement, "id") : null;
                        // Without a recording id this pass can never match and control falls
                        // through to the recording's tracks.
                        if (!string.IsNullOrWhiteSpace(recordingId) && string.Equals(trackRecordingId, recordingId, StringComparison.OrdinalIgnoreCase))
                        {
                            return new TrackPosition(GetUInt(track, "position") ?? 0, disc);
                        }
                    }
                }
            }
        }

        if (recording.TryGetProperty("tracks", out var recordingTracks) && recordingTracks.ValueKind == JsonValueKind.Array)
        {
            foreach (var track in recordingTracks.EnumerateArray())
            {
                var trackReleaseId = track.TryGetProperty("release", out var releaseElement) ? GetString(releaseElement, "id") : null;
                // A track is skipped only when both it and the chosen release carry ids that
                // differ. Tracks with no release id are accepted.
                if (release.HasValue && !string.IsNullOrWhiteSpace(trackReleaseId) && !string.Equals(trackReleaseId, GetString(release.Value, "id"), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The first accepted track wins; a missing medium or medium position gives disc 0.
                return new TrackPosition(GetUInt(track, "position") ?? 0, track.TryGetProperty("medium", out var mediumElement) ? GetUInt(mediumElement, "position") ?? 0 : 0);
            }
        }

        // Zero for both tells BuildMetadata to keep the fallback track and disc.
        return new TrackPosition(0, 0);
    }

    private static string? NamesFromArray(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var arrayElement) || arrayElement.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var names = arrayElement.EnumerateArray()
            .Select(item => GetString(item, "name"))
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .ToList();

        // Example: artists named "A" and "B" give "A & B". Entries with blank names are left out,
        // and an all-blank list gives null.
        return names.Count == 0 ? null : string.Join(" & ", names);
    }

    /// <summary>
    /// Returns the id of the first entry that has a non-blank one, or null.
    /// </summary>
    private static string? FirstIdFromArray(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var arrayElement) || arrayElement.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        return arrayElement.EnumerateArray()
            .Select(item => GetString(item, "id"))
            .FirstOrDefault(id => !string.IsNullOrWhiteSpace(id));
    }

    private static string? TryGetErrorMessage(JsonElement root)
    {
        return root.TryGetProperty("error", out var error) ? GetString(error, "message") : null;
    }

    /// <summary>
    /// Returns the first non-blank value trimmed, so " Song " becomes "Song". "Unknown" is returned
    /// when every value is null or whitespace.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return "Unknown";
    }

    /// <summary>
    /// Numbers are returned as their raw JSON text, for example 3 becomes "3". Objects, arrays,
    /// booleans and null give null.
    /// </summary>
    private static string? GetString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var property))
        {
            return null;
        }

        return property.ValueKind switch
        {
            JsonValueKind.String => property.GetString(),
            JsonValueKind.Number => property.ToString(),
            _ => null
        };
    }

    /// <summary>
    /// String scores are parsed with the invariant culture, so "0.93" reads as 0.93 whatever the
    /// machine locale.
    /// </summary>
    private static double? GetDouble(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var property))
        {
            return null;
        }

        return property.ValueKind switch
        {
            JsonValueKind.Number when property.TryGetDouble(out var number) => number,
            JsonValueKind.String when double.TryParse(property.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) => number,
            _ => null
        };
    }

    /// <summary>
    /// Negative, fractional or oversized numbers fail TryGetUInt32 and give null, which callers
    /// treat as 0 or unknown.
    /// </summary>
    private static uint? GetUInt(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var property))
        {
            return null;
        }

        return property.ValueKind switch
        {
            JsonValueKind.Number when property.TryGetUInt32(out var number) => number,
            JsonValueKind.String when uint.TryParse(property.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) => number,
            _ => null
        };
    }

    /// <summary>
    /// Example: "1997-05-12" and "1997" give 1997, while "97" (too short) and "c.1997" (non-digit
    /// prefix) give null.
    /// </summary>
    private static uint? ParseYear(string? date)
    {
        if (string.IsNullOrWhiteSpace(date) || date.Length < 4)
        {
            return null;
        }

        return uint.TryParse(date[..4], NumberStyles.Integer, CultureInfo.InvariantCulture, out var year) ? year : null;
    }
}
