/*
 * Looks up recordings on MusicBrainz and turns the best result into a TrackMetadata record.
 * SearchRecordingAsync builds up to three Lucene-style text queries from existing tags, from most
 * to least specific, and ranks each response's candidates. LookupRecordingByIdAsync fetches one
 * recording by ID. Both paths pass their JSON to BuildMetadata, which fills fields from the
 * recording and one chosen release and keeps the fallback values where the JSON has nothing. Every
 * HTTP call goes through GetWithRateLimitAsync, which uses a one-slot semaphore and the
 * last-request timestamp so only one request runs at a time, at least 1.1 seconds apart.
 */
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace EchoTag.Services;

public sealed class MusicBrainzClient
{
    /// <summary>
    /// The spacing is counted from when the previous response arrived, not from when it was sent,
    /// so back-to-back calls are at least this far apart plus the network time.
    /// </summary>
    internal static readonly TimeSpan MinimumRequestSpacing = TimeSpan.FromMilliseconds(1_100);

    /// <summary>
    /// Requests use relative paths, and the trailing slash on the base address keeps "ws/2/" in the
    /// resolved URL. ECHOTAG_MUSICBRAINZ_URL points it at another server of the same shape.
    /// </summary>
    private readonly HttpClient _httpClient = new()
    {
        BaseAddress = new Uri(Environment.GetEnvironmentVariable("ECHOTAG_MUSICBRAINZ_URL") ?? "https://musicbrainz.org/ws/2/"),
        Timeout = TimeSpan.FromSeconds(45),
    };

    /// <summary>
    /// Only one request can hold this gate at a time, so reading and updating _lastRequestAt never
    /// overlap between callers.
    /// </summary>
    private readonly SemaphoreSlim _requestGate = new(1, 1);
    private DateTimeOffset _lastRequestAt = DateTimeOffset.MinValue;

    public MusicBrainzClient()
    {
        // Both product tokens go into one User-Agent header on every request this client sends.
        _httpClient.DefaultRequestHeaders.UserAgent.Add(new System.Net.Http.Headers.ProductInfoHeaderValue("EchoTag", "0.1"));
        _httpClient.DefaultRequestHeaders.UserAgent.Add(new System.Net.Http.Headers.ProductInfoHeaderValue("(local Windows music metadata tool)"));
    }

    public async Task<IdentificationLookup> SearchRecordingAsync(
        TrackMetadata fallbackMetadata,
        TimeSpan? duration,
        double minimumConfidence,
        CancellationToken cancellationToken = default)
    {
        // Distinct removes repeated queries; for example, with an unknown album the first two
        // variants are identical and only one request is sent.
        var queries = BuildQueries(fallbackMetadata)
            .Where(query => !string.IsNullOrWhiteSpace(query))
            .Distinct()
            .ToList();

        if (queries.Count == 0)
        {
            return new IdentificationLookup(IdentificationOutcome.NoMatch, null, null, "Not enough text metadata to search MusicBrainz.");
        }

        // Only LowConfidence results can land here, because a NoMatch result has a null score that
        // counts as 0 and never beats the starting 0 under the strict greater-than test.
        IdentificationLookup? bestUnmatched = null;

        foreach (var query in queries)
        {
            // Each query costs a rate-limited request, so three distinct queries take at least
            // about 2.2 seconds of waiting.
            var requestUri = "recording?query=" + Uri.EscapeDataString(query) + "&fmt=json&limit=10";
            using var response = await GetWithRateLimitAsync(requestUri, cancellationToken);
            var json = await response.Content.ReadAsStringAsync(cancellationToken);

            // A non-success status stops the loop at once and returns Failed, so any later, less
            // specific queries are not tried.
            if (!response.IsSuccessStatusCode)
            {
                return new IdentificationLookup(IdentificationOutcome.Failed, null, null, $"MusicBrainz returned HTTP {(int)response.StatusCode}.");
            }

            using var document = JsonDocument.Parse(json);
            var lookup = ParseSearch(document.RootElement, fallbackMetadata, duration, minimumConfidence);
            if (lookup.Outcome == IdentificationOutcome.Matched)
            {
                return lookup;
            }

            // Because the test is strict, the earlier and more specific query wins when two scores
            // tie.
            if (lookup.Outcome != IdentificationOutcome.Failed &&
                lookup.Score.GetValueOrDefault() > (bestUnmatched?.Score).GetValueOrDefault())
            {
                bestUnmatched = lookup;
            }
        }

        return bestUnmatched ?? new IdentificationLookup(IdentificationOutcome.NoMatch, null, null, "No MusicBrainz search match.");
    }

    public async Task<IdentificationLookup> LookupRecordingByIdAsync(
        string recordingId,
        TrackMetadata fallbackMetadata,
        double sourceScore,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(recordingId))
        {
            return new IdentificationLookup(IdentificationOutcome.NoMatch, null, null, "MusicBrainz recording ID was empty.");
        }

        // The inc list asks MusicBrainz to embed artist credits, releases with their release
        // groups, and media, which are the parts BuildMetadata and FindTrackInfo read.
        var requestUri = "recording/" + Uri.EscapeDataString(recordingId) +
                         "?fmt=json&inc=artist-credits+releases+release-groups+media";
        using var response = await GetWithRateLimitAsync(requestUri, cancellationToken);
        var json = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            return new IdentificationLookup(IdentificationOutcome.Failed, sourceScore, null, $"MusicBrainz recording lookup returned HTTP {(int)response.StatusCode}.");
        }

        using var document = JsonDocument.Parse(json);
        var metadata = BuildMetadata(document.RootElement, fallbackMetadata);
        // The caller's score passes through unchanged, because no ranking is done on a direct ID
        // lookup.
        return new IdentificationLookup(
            IdentificationOutcome.Matched,
            sourceScore,
            metadata,
            $"Resolved {metadata.Artist} - {metadata.Title} from AcoustID/MusicBrainz ({sourceScore:0.00}).");
    }

    /// <summary>
    /// Callers own the returned response and must dispose it; the gate is released in finally, so a
    /// cancelled delay or a failed send never leaves it held.
    /// </summary>
    private async Task<HttpResponseMessage> GetWithRateLimitAsync(string requestUri, CancellationToken cancellationToken)
    {
        await _requestGate.WaitAsync(cancellationToken);
        try
        {
            var elapsed = DateTimeOffset.UtcNow - _lastRequestAt;
            if (elapsed < MinimumRequestSpacing)
            {
                await Task.Delay(MinimumRequestSpacing - elapsed, cancellationToken);
            }

            var response = await _httpClient.GetAsync(requestUri, cancellationToken);
            // If GetAsync throws, this line is skipped and the old timestamp stays, so the next
            // caller may go without waiting.
            _lastRequestAt = DateTimeOffset.UtcNow;
            return response;
        }
        finally
        {
            _requestGate.Release();
        }
    }

    /// <summary>
    /// Lazy variants, most specific first: title, artist and album, then title and artist, then
    /// title only.
    /// </summary>
    private static IEnumerable<string> BuildQueries(TrackMetadata metadata)
    {
        yield return BuildQuery(metadata, includeArtist: true, includeAlbum: true);
        yield return BuildQuery(metadata, includeArtist: true, includeAlbum: false);
        yield return BuildQuery(metadata, includeArtist: false, includeAlbum: false);
    }

    /// <summary>
    /// Example: title "Song", artist "Band", album "Unknown Album" with both flags set gives
    /// recording:"Song" AND artist:"Band". An unknown title with includeArtist false gives an empty
    /// string, which SearchRecordingAsync filters out.
    /// </summary>
    private static string BuildQuery(TrackMetadata metadata, bool includeArtist, bool includeAlbum)
    {
        var builder = new StringBuilder();

        if (!IsUnknown(metadata.Title))
        {
            AppendField(builder, "recording", metadata.Title);
        }

        if (includeArtist && !IsUnknown(metadata.Artist))
        {
            AppendField(builder, "artist", metadata.Artist);
        }

        if (includeAlbum && !IsUnknown(metadata.Album))
        {
            AppendField(builder, "release", metadata.Album);
        }

        if (builder.Length == 0 && !IsUnknown(metadata.Title))
        {
            builder.Append(EscapePhrase(metadata.Title));
        }

        return builder.ToString();
    }

    private static IdentificationLookup ParseSearch(
        JsonElement root,
        TrackMetadata fallbackMetadata,
        TimeSpan? duration,
        double minimumConfidence)
    {
        // A missing or non-array "recordings" value is reported as NoMatch rather than Failed.
        if (!root.TryGetProperty("recordings", out var recordings) || recordings.ValueKind != JsonValueKind.Array)
        {
            return new IdentificationLookup(IdentificationOutcome.NoMatch, null, null, "MusicBrainz returned no recordings.");
        }

        // The API score runs from 0 to 100 and is scaled to 0–1. Candidates are ordered by title
        // similarity, then by album match, then by score, then by closest duration. A missing
        // duration distance sorts last through int.MaxValue.
        var candidates = recordings.EnumerateArray()
            .Select(recording => new SearchCandidate(
                recording,
                GetDouble(recording, "score").GetValueOrDefault() / 100.0,
                TitleSimilarity(GetString(recording, "title"), fallbackMetadata.Title),
                DurationDistance(recording, duration),
                AlbumMatches(recording, fallbackMetadata.Album)))
            .OrderByDescending(candidate => candidate.TitleSimilarity)
            .ThenByDescending(candidate => candidate.AlbumMatches)
            .ThenByDescending(candidate => candidate.Score)
            .ThenBy(candidate => candidate.DurationDistance ?? int.MaxValue)
            .ToList();

        if (candidates.Count == 0)
        {
            return new IdentificationLookup(IdentificationOutcome.NoMatch, null, null, "No MusicBrainz search match.");
        }

        var selected = candidates[0];
        // Worked case: API score 90 gives 0.9, title similarity 0.8 gives a confidence of 0.72;
        // with a minimum of 0.8 the result is LowConfidence and carries 0.72 so
        // SearchRecordingAsync can compare it.
        var confidence = selected.Score * selected.TitleSimilarity;
        if (confidence < minimumConfidence)
        {
            return new IdentificationLookup(
                IdentificationOutcome.LowConfidence,
                confidence,
                null,
                $"Best MusicBrainz score {confidence:0.00} is below the configured threshold.");
        }

        var metadata = BuildMetadata(selected.Element, fallbackMetadata);
        return new IdentificationLookup(
            IdentificationOutcome.Matched,
            confidence,
            metadata,
            $"Matched {metadata.Artist} - {metadata.Title} from MusicBrainz ({confidence:0.00}).");
    }

    /// <summary>
    /// Every field falls back to the incoming metadata when the JSON lacks it. A track or disc
    /// value of 0 means not found and keeps the fallback. Fields not named in the with expression
    /// are copied from fallback unchanged.
    /// </summary>
    private static TrackMetadata BuildMetadata(JsonElement recording, TrackMetadata fallback)
    {
        var recordingId = GetString(recording, "id");
        var release = ChooseRelease(recording, fallback.Album);
        var releaseGroup = release.HasValue && release.Value.TryGetProperty("release-group", out var group)
            ? group
            : (JsonElement?)null;
        // With no usable release, the position is (0, 0), so the fallback track and disc are kept.
        var trackInfo = release.HasValue ? FindTrackInfo(release.Value) : new TrackPosition(0, 0);
        var artist = FirstNonEmpty(ArtistCreditName(recording), fallback.Artist);
        var artistId = FirstArtistCreditId(recording) ?? fallback.MusicBrainzArtistId;
        // The album artist is taken from the release credit first, then from the recording's
        // artist. Since FirstNonEmpty never returns blank, fallback.AlbumArtist is reached only
        // when both of those are blank.
        var albumArtist = FirstNonEmpty(
            release.HasValue ? ArtistCreditName(release.Value) : null,
            artist,
            fallback.AlbumArtist);
        var releaseArtistId = release.HasValue
            ? FirstArtistCreditId(release.Value) ?? fallback.MusicBrainzReleaseArtistId
            : fallback.MusicBrainzReleaseArtistId;

        return fallback with
        {
            Title = FirstNonEmpty(GetString(recording, "title"), fallback.Title),
            Artist = artist,
            AlbumArtist = albumArtist,
            Album = FirstNonEmpty(release.HasValue ? GetString(release.Value, "title") : null, fallback.Album),
            Track = trackInfo.Track > 0 ? trackInfo.Track : fallback.Track,
            Disc = trackInfo.Disc > 0 ? trackInfo.Disc : fallback.Disc,
            Year = release.HasValue ? ParseYear(GetString(release.Value, "date")) ?? fallback.Year : fallback.Year,
            MusicBrainzTrackId = recordingId ?? fallback.MusicBrainzTrackId,
            MusicBrainzReleaseId = release.HasValue ? GetString(release.Value, "id") ?? fallback.MusicBrainzReleaseId : fallback.MusicBrainzReleaseId,
            MusicBrainzReleaseGroupId = releaseGroup.HasValue ? GetString(releaseGroup.Value, "id") ?? fallback.MusicBrainzReleaseGroupId : fallback.MusicBrainzReleaseGroupId,
            MusicBrainzArtistId = artistId,
            MusicBrainzReleaseArtistId = releaseArtistId,
            Source = $"MusicBrainz search {recordingId}",
        };
    }

    /// <summary>
    /// Returns null when there are no releases. Otherwise a release titled exactly like the
    /// fallback album (ignoring case) wins. If none does, it prefers Official status, then an Album
    /// release group, then the earliest year; releases with no year sort last through
    /// uint.MaxValue. LINQ ordering is stable, so ties keep the API's order.
    /// </summary>
    private static JsonElement? ChooseRelease(JsonElement recording, string fallbackAlbum)
    {
        if (!recording.TryGetProperty("releases", out var releases) || releases.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var releaseList = releases.EnumerateArray().ToList();
        if (releaseList.Count == 0)
        {
            return null;
        }

        if (!IsUnknown(fallbackAlbum))
        {
            var titleMatch = releaseList.FirstOrDefault(release =>
                string.Equals(GetString(release, "title"), fallbackAlbum, StringComparison.OrdinalIgnoreCase));
            // FirstOrDefault on a struct sequence yields default(JsonElement), whose kind is
            // Undefined, so that kind marks no match.
            if (titleMatch.ValueKind != JsonValueKind.Undefined)
            {
                return titleMatch;
            }
        }

        return releaseList
            .OrderByDescending(release => string.Equals(GetString(release, "status"), "Official", StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(IsAlbumRelease)
            .ThenBy(release => ParseYear(GetString(release, "date")) ?? uint.MaxValue)
            .First();
    }

    /// <summary>
    /// Returns the number of the first track entry found, on the first medium that has a track
    /// array. The disc number comes from the medium's "position" and is 0 when it is missing or not
    /// a non-negative integer.
    /// </summary>
    private static TrackPosition FindTrackInfo(JsonElement release)
    {
        if (!release.TryGetProperty("media", out var media) || media.ValueKind != JsonValueKind.Array)
        {
            return new TrackPosition(0, 0);
        }

        foreach (var medium in media.EnumerateArray())
        {
            var discNumber = GetUInt(medium, "position") ?? 0;
            var tracks = GetTrackArray(medium);
            if (tracks == null)
            {
                continue;
            }

            foreach (var track in tracks.Value.EnumerateArray())
            {
                var trackNumber = ParseTrackNumber(GetString(track, "number")) ?? 0;
                return new TrackPosition(trackNumber, discNumber);
            }
        }

        return new TrackPosition(0, 0);
    }

    /// <summary>
    /// Accepts the array under either "track" or "tracks", checking "track" first.
    /// </summary>
    private static JsonElement? GetTrackArray(JsonElement medium)
    {
        if (medium.TryGetProperty("track", out var tracks) && tracks.ValueKind == JsonValueKind.Array)
        {
            return tracks;
        }

        if (medium.TryGetProperty("tracks", out var fallbackTracks) && fallbackTracks.ValueKind == JsonValueKind.Array)
        {
            return fallbackTracks;
        }

        return null;
    }

    private static bool AlbumMatches(JsonElement recording, string fallbackAlbum)
    {
        if (IsUnknown(fallbackAlbum) || !recording.TryGetProperty("releases", out var releases) || releases.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        return releases.EnumerateArray().Any(release =>
            string.Equals(GetString(release, "title"), fallbackAlbum, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns a value from 0 to 1. A blank candidate or unknown local title counts as a full match
    /// (1.0), so the title does not hold back ranking or confidence. Containment example: "hello"
    /// vs "hello live" gives 5/10 = 0.5, raised to the 0.6 floor. Word example: "blue sky" vs "sky
    /// high" share one word out of max(2, 2), giving 0.5.
    /// </summary>
    private static double TitleSimilarity(string? candidateTitle, string fallbackTitle)
    {
        if (string.IsNullOrWhiteSpace(candidateTitle) || IsUnknown(fallbackTitle))
        {
            return 1.0;
        }

        var candidate = NormalizeForComparison(candidateTitle);
        var fallback = NormalizeForComparison(fallbackTitle);
        if (candidate == fallback)
        {
            return 1;
        }

        if (candidate.Contains(fallback, StringComparison.Ordinal) || fallback.Contains(candidate, StringComparison.Ordinal))
        {
            var shortest = Math.Min(candidate.Length, fallback.Length);
            var longest = Math.Max(candidate.Length, fallback.Length);
            return Math.Max(0.6, shortest / (double)longest);
        }

        var candidateWords = candidate.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
        var fallbackWords = fallback.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
        if (candidateWords.Count == 0 || fallbackWords.Count == 0)
        {
            return 0;
        }

        candidateWords.IntersectWith(fallbackWords);
        // The left count comes from re-splitting the candidate string, because candidateWords now
        // holds only the shared words after IntersectWith.
        return candidateWords.Count / (double)Math.Max(candidate.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length, fallbackWords.Count);
    }

    /// <summary>
    /// Example: "Café – Live!" becomes "cafe live". FormD splits é into e plus a combining accent,
    /// which is dropped. Runs of non-alphanumeric characters collapse to one space, and the
    /// trailing space is trimmed.
    /// </summary>
    private static string NormalizeForComparison(string value)
    {
        var formD = value.Normalize(NormalizationForm.FormD);
        var chars = new StringBuilder();
        var previousWasSpace = false;

        foreach (var ch in formD)
        {
            if (char.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            if (char.IsLetterOrDigit(ch))
            {
                chars.Append(char.ToLowerInvariant(ch));
                previousWasSpace = false;
            }
            else if (!previousWasSpace)
            {
                chars.Append(' ');
                previousWasSpace = true;
            }
        }

        return chars.ToString().Trim();
    }

    /// <summary>
    /// Example: a recording length of 215000 ms against a local duration of 3:33 (213000 ms) gives
    /// 2000. It returns null when either side is unknown, and the ranking in ParseSearch sorts null
    /// last.
    /// </summary>
    private static int? DurationDistance(JsonElement recording, TimeSpan? duration)
    {
        if (!duration.HasValue || !recording.TryGetProperty("length", out var length))
        {
            return null;
        }

        var lengthMs = GetInt(length);
        return lengthMs.HasValue ? Math.Abs(lengthMs.Value - (int)duration.Value.TotalMilliseconds) : null;
    }

    private static bool IsAlbumRelease(JsonElement release)
    {
        if (!release.TryGetProperty("release-group", out var releaseGroup))
        {
            return false;
        }

        return string.Equals(GetString(releaseGroup, "primary-type"), "Album", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Joins every credited name with " &amp; ". It uses the credit's own name and falls back to
    /// the nested artist name; returns null when no name is found.
    /// </summary>
    private static string? ArtistCreditName(JsonElement element)
    {
        if (!element.TryGetProperty("artist-credit", out var credit) || credit.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var names = new List<string>();
        foreach (var item in credit.EnumerateArray())
        {
            var name = GetString(item, "name");
            if (string.IsNullOrWhiteSpace(name) && item.TryGetProperty("artist", out var artist))
            {
                name = GetString(artist, "name");
            }

            if (!string.IsNullOrWhiteSpace(name))
            {
                names.Add(name);
            }
        }

        return names.Count == 0 ? null : string.Join(" & ", names);
    }

    /// <summary>
    /// Takes the ID from the first credit whose nested artist has a non-blank ID.
    /// </summary>
    private static string? FirstArtistCreditId(JsonElement element)
    {
        if (!element.TryGetProperty("artist-credit", out var credit) || credit.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        foreach (var item in credit.EnumerateArray())
        {
            if (!item.TryGetProperty("artist", out var artist))
            {
                continue;
            }

            var id = GetString(artist, "id");
            if (!string.IsNullOrWhiteSpace(id))
            {
                return id;
            }
        }

        return null;
    }

    private static void AppendField(StringBuilder builder, string field, string value)
    {
        AppendRaw(builder, field + ":" + EscapePhrase(value));
    }

    private static void AppendRaw(StringBuilder builder, string value)
    {
        if (builder.Length > 0)
        {
            builder.Append(" AND ");
        }

        builder.Append(value);
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped. In the reverse order, the backslash added
    /// in front of each quote would itself be doubled. Example: 12" Mix becomes "12\" Mix".
    /// </summary>
    private static string EscapePhrase(string value)
    {
        return "\"" + value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";
    }

    /// <summary>
    /// Returns the first non-blank value, trimmed. If all are blank it returns "Unknown", which
    /// IsUnknown treats as missing, so later searches skip that field.
    /// </summary>
    internal static string FirstNonEmpty(params string?[] values)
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

    private static string? GetString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var property))
        {
            return null;
        }

        // Numeric properties come back as their raw JSON text, so a numeric ID or date still reads
        // as a string.
        return property.ValueKind switch
        {
            JsonValueKind.String => property.GetString(),
            JsonValueKind.Number => property.ToString(),
            _ => null,
        };
    }

    private static double? GetDouble(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var property))
        {
            return null;
        }

        // Accepts either a JSON number or a numeric string parsed with invariant culture; any
        // other kind, or a value that cannot be parsed, gives null.
        return property.ValueKind switch
        {
            JsonValueKind.Number when property.TryGetDouble(out var value) => value,
            JsonValueKind.String when double.TryParse(property.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) => value,
            _ => null,
        };
    }

    private static uint? GetUInt(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var property))
        {
            return null;
        }

        // Negative or fractional numbers fail TryGetUInt32 and give null, which FindTrackInfo
        // treats as disc 0.
        return property.ValueKind switch
        {
            JsonValueKind.Number when property.TryGetUInt32(out var value) => value,
            JsonValueKind.String when uint.TryParse(property.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) => value,
            _ => null,
        };
    }

    private static int? GetInt(JsonElement element)
    {
        return element.ValueKind switch
        {
            JsonValueKind.Number when element.TryGetInt32(out var value) => value,
            JsonValueKind.String when int.TryParse(element.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) => value,
            _ => null,
        };
    }

    /// <summary>
    /// Reads only the first four characters, so "1999-05-01" gives 1999; anything shorter than four
    /// characters, such as "199", gives null.
    /// </summary>
    private static uint? ParseYear(string? date)
    {
        if (string.IsNullOrWhiteSpace(date) || date.Length < 4)
        {
            return null;
        }

        return uint.TryParse(date[..4], NumberStyles.Integer, CultureInfo.InvariantCulture, out var year) ? year : null;
    }

    /// <summary>
    /// All non-digits are dropped before parsing, so "A2" gives 2 and "12b" gives 12. "B" leaves an
    /// empty string, which fails to parse and gives null.
    /// </summary>
    private static uint? ParseTrackNumber(string? number)
    {
        if (string.IsNullOrWhiteSpace(number))
        {
            return null;
        }

        var digits = new string(number.Where(char.IsDigit).ToArray());
        return uint.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : null;
    }

    /// <summary>
    /// These case-insensitive placeholders are treated the same as blank, so they never become
    /// query terms or album matches.
    /// </summary>
    private static bool IsUnknown(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ||
               value.Equals("Unknown", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("Unknown Artist", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("Unknown Album", StringComparison.OrdinalIgnoreCase);
    }
}
