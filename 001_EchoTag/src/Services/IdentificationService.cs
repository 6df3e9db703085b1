/*
 * Immutable result records for track identification and AcoustID recording lookups, plus an
 * internal pair of track and disc numbers.
 */
using System.Text.Json;

namespace EchoTag.Services;

public sealed record IdentificationLookup(
    IdentificationOutcome Outcome,
    double? Score,
    TrackMetadata? Metadata,
    string Message);

public sealed record AcoustIdRecordingLookup(
    IdentificationOutcome Outcome,
    double? Score,
    string? AcoustId,
    IReadOnlyList<string> RecordingIds,
    string Message);

internal sealed record TrackPosition(uint Track, uint Disc);
