/*
 * Defines the JSON shapes for update planning: three enums that serialize by member name instead
 * of number, and a plan record whose properties map to camelCase keys. Strings and the step list
 * start empty, so an absent key leaves them empty rather than null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace UpdateSystem.Models;

/// <summary>
/// With JsonStringEnumConverter, a value is written as its name, such as "Modify", so renaming a
/// member changes the stored JSON.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum FileOperationType
{
    Add,
    Modify,
    Delete
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum FilePatchStrategy
{
    WholeFile,
    BinaryDiff,
    Chunked
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum UpdateStepKind
{
    FullInstall,
    ApplyPatch
}

/// <summary>
/// Describes the sequence of <see cref="UpdateStep"/>s that moves an installation
/// from one version to a target version.
/// </summary>
public record UpdatePathPlan
{
    [JsonPropertyName("strategy")]
    public string Strategy { get; init; } = string.Empty;

    [JsonPropertyName("fromVersion")]
    public string FromVersion { get; init; } = string.Empty;

    [JsonPropertyName("toVersion")]
    public string ToVersion { get; init; } = string.Empty;

    [JsonPropertyName("steps")]
    public List<UpdateStep> Steps { get; init; } = new();

    [JsonPropertyName("totalDownloadSize")]
    public long TotalDownloadSize { get; init; }

    /// <summary>
    /// This is nullable, unlike TotalDownloadSize, so a missing size stays null instead of reading
    /// as zero.
    /// </summary>
    [JsonPropertyName("patchChainSize")]
    public long? PatchChainSize { get; init; }

    [JsonPropertyName("fullDownloadSize")]
    public long? FullDownloadSize { get; init; }

    [JsonPropertyName("patchChainLength")]
    public int PatchChainLength { get; init; }

    [JsonPropertyName("description")]
    public string Description { get; init; } = string.Empty;
}
