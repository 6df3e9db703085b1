/*
 * Pairs a JSON search result with its score and match measures, and lists the four outcomes an
 * identification can report.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using TagLib;

namespace EchoTag.Services;

internal sealed record SearchCandidate(
    JsonElement Element,
    double Score,
    double TitleSimilarity,
    int? DurationDistance,
    bool AlbumMatches);

public enum IdentificationOutcome
{
    Matched,
    LowConfidence,
    NoMatch,
    Failed
}
