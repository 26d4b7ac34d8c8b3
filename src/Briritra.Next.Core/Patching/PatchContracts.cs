/*
 * Immutable records carrying update data between steps. The manifest and the plan both hold lists
 * of PatchPackage, so a plan's packages can be taken straight from a manifest. The apply result
 * reports success, whether anything changed and how many packages were applied, with Error left
 * null unless set.
 */
using System.Text.Json.Serialization;

namespace Briritra.Next.Core.Patching;

public sealed record PatchPackage(
    string Path,
    Uri Url,
    string Sha256,
    long Size,
    PatchPlatform Platform,
    PatchPackageKind Kind);

public sealed record PatchManifest(
    int SchemaVersion,
    string ApplicationId,
    string Channel,
    string ReleaseId,
    string ApplicationVersion,
    string MinimumSupportedVersion,
    DateTimeOffset PublishedAtUtc,
    IReadOnlyList<PatchPackage> Packages);

/// <summary>
/// The attributes pin the JSON keys to lowercase "manifest" and "signature" whatever naming policy
/// the serializer uses.
/// </summary>
public sealed record SignedPatchManifest(
    [property: JsonPropertyName("manifest")] PatchManifest Manifest,
    [property: JsonPropertyName("signature")] string Signature);

public sealed record InstalledPatchState(
    string ApplicationVersion,
    string ReleaseId,
    IReadOnlyDictionary<string, string> FileHashes)
{
    /// <summary>
    /// Shared baseline for nothing installed: version "0.0.0", an empty release id, and a file-hash
    /// map whose keys match ignoring case.
    /// </summary>
    public static InstalledPatchState Empty { get; } = new(
        "0.0.0",
        string.Empty,
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
}

public sealed record PatchPlan(
    string FromVersion,
    string ToVersion,
    string ReleaseId,
    IReadOnlyList<PatchPackage> Packages,
    bool RequiresRestart);

public sealed record PatchApplyResult(
    bool Succeeded,
    bool Changed,
    string ReleaseId,
    int AppliedPackageCount,
    bool RequiresRestart,
    string? Error = null);
