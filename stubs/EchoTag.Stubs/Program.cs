// A stand-in for the three services that EchoTag reaches online, for machines that cannot reach
// them: the EchoTag AcoustID proxy, the MusicBrainz web service (ws/2) and the Cover Art Archive.
// It answers only the requests that EchoTag's clients make, each computed from the request and a
// catalog file (--catalog, by default catalog.json beside the program) of recordings in
// MusicBrainz's shape, fingerprints and covers.
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var builder = WebApplication.CreateBuilder(args);
var catalogPath = builder.Configuration["catalog"] ?? Path.Combine(AppContext.BaseDirectory, "catalog.json");
var catalog = JsonNode.Parse(File.ReadAllText(catalogPath))!.AsObject();
var catalogOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var recordings = catalog["recordings"]!.AsArray().Select(node => node!.AsObject()).ToList();
var fingerprints = catalog["fingerprints"].Deserialize<List<FingerprintEntry>>(catalogOptions) ?? [];
var covers = catalog["covers"].Deserialize<List<CoverEntry>>(catalogOptions) ?? [];
var app = builder.Build();

// The proxy's path is the one in EchoTag's default AcoustIdProxyUrl.
app.MapPost("/api/echotag/acoustid/lookup", async (HttpRequest request) =>
{
    uint[] query;
    double duration;
    try
    {
        var body = await JsonNode.ParseAsync(request.Body) as JsonObject;
        duration = body!["duration"]!.GetValue<double>();
        query = Fingerprint.Decode(body["fingerprint"]!.GetValue<string>());
    }
    catch (Exception ex) when (ex is JsonException or NullReferenceException or InvalidOperationException or FormatException or IndexOutOfRangeException)
    {
        return Results.Json(new { status = "error", error = new { message = "A duration and a valid fingerprint are required." } }, statusCode: 400);
    }

    // Only catalog entries of a close duration are compared, as AcoustID does.
    var results = fingerprints
        .Where(entry => Math.Abs(entry.Duration - duration) <= 7)
        .Select(entry => new
        {
            id = entry.Id,
            score = Math.Round(Fingerprint.Agreement(query, Fingerprint.Decode(entry.Fingerprint)), 4),
            recordings = entry.Recordings.Select(id => new { id }),
        })
        .Where(result => result.score > 0)
        .OrderByDescending(result => result.score);
    return Results.Json(new { status = "ok", results });
});

app.MapGet("/ws/2/recording", (string? query, int? limit) =>
{
    var clauses = SearchQuery.Parse(query ?? "");
    if (clauses.Count == 0)
    {
        return Results.Json(new { error = "The query has no field:\"phrase\" clause." }, statusCode: 400);
    }

    var found = recordings
        .Select(recording => (Recording: recording, Score: (int)Math.Round(100 * clauses.Average(clause => SearchQuery.Similarity(clause.Phrase, SearchQuery.FieldValues(recording, clause.Field))))))
        .Where(match => match.Score > 0)
        .OrderByDescending(match => match.Score)
        .Take(limit ?? 25)
        .Select(match =>
        {
            var copy = match.Recording.DeepClone().AsObject();
            copy["score"] = match.Score;
            return copy;
        })
        .ToList();
    return Results.Json(new { count = found.Count, offset = 0, recordings = found });
});

app.MapGet("/ws/2/recording/{id}", (string id) =>
    recordings.FirstOrDefault(recording => (string?)recording["id"] == id) is { } recording
        ? Results.Json(recording)
        : Results.Json(new { error = "Not Found" }, statusCode: 404));

// The Cover Art Archive's front-cover path for a release.
app.MapGet("/release/{id}/front", (string id) =>
    covers.FirstOrDefault(cover => cover.Release == id) is { } cover
        ? Results.Bytes(Convert.FromBase64String(cover.Data), cover.ContentType)
        : Results.NotFound());

app.Run();

/// <summary>
/// A fingerprint as fpcalc prints it, with the AcoustID ID and the recordings that it stands for.
/// </summary>
internal sealed record FingerprintEntry(string Id, double Duration, string Fingerprint, string[] Recordings);

internal sealed record CoverEntry(string Release, string ContentType, string Data);

internal static class Fingerprint
{
    /// <summary>
    /// Undoes Chromaprint's compression: a header (algorithm, item count), then each item's set
    /// bits as 3-bit position deltas ending in 0, where 7 takes a 5-bit extra from the block after
    /// them; each item is stored XORed with the one before.
    /// </summary>
    public static uint[] Decode(string fingerprint)
    {
        var base64 = fingerprint.Replace('-', '+').Replace('_', '/');
        var bytes = Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
        var values = new uint[bytes[1] << 16 | bytes[2] << 8 | bytes[3]];
        var deltas = new List<int>();
        var bit = 32;
        for (var ends = 0; ends < values.Length; bit += 3)
        {
            deltas.Add(ReadBits(bytes, bit, 3));
            ends += deltas[^1] == 0 ? 1 : 0;
        }

        var extraBit = (bit + 7) / 8 * 8;
        int item = 0, lastBit = 0;
        uint value = 0;
        foreach (var delta in deltas)
        {
            if (delta == 0)
            {
                values[item] = item > 0 ? value ^ values[item - 1] : value;
                item++;
                (value, lastBit) = (0, 0);
                continue;
            }

            lastBit += delta == 7 ? 7 + ReadBits(bytes, extraBit, 5) : delta;
            extraBit += delta == 7 ? 5 : 0;
            value |= 1u << (lastBit - 1);
        }

        return values;
    }

    /// <summary>
    /// The share of bits that agree where the two overlap, rescaled so that unrelated audio, which
    /// agrees on about half of them, scores 0 and the same audio scores 1.
    /// </summary>
    public static double Agreement(uint[] first, uint[] second)
    {
        var length = Math.Min(first.Length, second.Length);
        if (length == 0)
        {
            return 0;
        }

        var differing = 0;
        for (var i = 0; i < length; i++)
        {
            differing += BitOperations.PopCount(first[i] ^ second[i]);
        }

        return Math.Max(0, 1 - 2.0 * differing / (32.0 * length));
    }

    private static int ReadBits(byte[] bytes, int bit, int width)
    {
        var result = 0;
        for (var i = 0; i < width; i++, bit++)
        {
            result |= (bytes[bit / 8] >> (bit % 8) & 1) << i;
        }

        return result;
    }
}

internal static partial class SearchQuery
{
    /// <summary>
    /// The clauses that MusicBrainzClient builds: field:"phrase" joined by AND, or a bare
    /// "phrase" that searches the title.
    /// </summary>
    public static List<(string Field, string Phrase)> Parse(string query)
        => Clause().Matches(query)
            .Select(match => (match.Groups[1].Value, match.Groups[2].Value.Replace("\\\"", "\"").Replace("\\\\", "\\")))
            .ToList();

    public static IEnumerable<string> FieldValues(JsonObject recording, string field) => field switch
    {
        "" or "recording" => [(string?)recording["title"] ?? ""],
        "artist" => recording["artist-credit"]?.AsArray().SelectMany(credit => new[] { (string?)credit!["name"], (string?)credit["artist"]?["name"] }).OfType<string>() ?? [],
        "release" => recording["releases"]?.AsArray().Select(release => (string?)release!["title"]).OfType<string>() ?? [],
        _ => [],
    };

    /// <summary>
    /// 1 for the same words, else the share of words that the two have in common.
    /// </summary>
    public static double Similarity(string phrase, IEnumerable<string> values)
    {
        var wanted = Words(phrase);
        return values.Select(value =>
        {
            var words = Words(value);
            var union = wanted.Union(words).Count();
            return union == 0 ? 0 : wanted.Intersect(words).Count() / (double)union;
        }).DefaultIfEmpty(0).Max();
    }

    private static HashSet<string> Words(string text)
        => Regex.Split(text.ToLowerInvariant(), @"[^\p{L}\p{N}]+").Where(word => word.Length > 0).ToHashSet();

    [GeneratedRegex(@"(?:(\w+):)?""((?:[^""\\]|\\.)*)""")]
    private static partial Regex Clause();
}
