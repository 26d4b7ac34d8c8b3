/*
 * Applies a signed manifest to an install folder. The signature and application id are checked
 * first, then the plan takes the packages for the platform whose hash differs from the installed
 * state or whose file is missing. They are downloaded into a staging folder and moved into place
 * all or nothing: replaced files are kept aside and restored if any move fails. The state file is
 * written only after every file is in place.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Briritra.Next.Core.Downloads;

namespace Briritra.Next.Core.Patching;

public sealed class AtomicPatchApplier
{
    private readonly HttpClient _http;
    private readonly DownloadPolicy _policy;

    public AtomicPatchApplier(HttpClient http, DownloadPolicy policy)
    {
        _http = http;
        _policy = policy;
    }

    public async Task<PatchApplyResult> ApplyAsync(SignedPatchManifest envelope, ECDsa publicKey, string applicationId, PatchPlatform platform,
        string installRoot, string statePath, IProgress<DownloadProgress>? progress, CancellationToken cancellationToken = default)
    {
        var manifest = envelope.Manifest;
        if (!PatchManifestVerifier.Verify(envelope, publicKey)) return Failed(manifest.ReleaseId, "패치 정보의 서명이 올바르지 않습니다.");
        if (manifest.ApplicationId != applicationId) return Failed(manifest.ReleaseId, $"다른 프로그램의 패치입니다: {manifest.ApplicationId}");

        var state = File.Exists(statePath)
            ? JsonSerializer.Deserialize<InstalledPatchState>(await File.ReadAllTextAsync(statePath, cancellationToken), PatchManifestCodec.Options) ?? InstalledPatchState.Empty
            : InstalledPatchState.Empty;
        var hashes = new Dictionary<string, string>(state.FileHashes, StringComparer.OrdinalIgnoreCase);
        var packages = manifest.Packages
            .Where(package => (package.Platform == platform || package.Platform == PatchPlatform.Any)
                && (!hashes.TryGetValue(package.Path, out var hash) || !hash.Equals(package.Sha256, StringComparison.OrdinalIgnoreCase)
                    || !File.Exists(Path.Combine(installRoot, package.Path))))
            .ToList();
        var plan = new PatchPlan(state.ApplicationVersion, manifest.ApplicationVersion, manifest.ReleaseId, packages,
            packages.Any(package => package.Kind == PatchPackageKind.Application));
        if (plan.Packages.Count == 0) return new PatchApplyResult(true, false, plan.ReleaseId, 0, false);

        var staging = statePath + ".staging";
        try
        {
            var downloader = new ResilientDownloadManager(_http, _policy);
            for (var index = 0; index < plan.Packages.Count; index++)
            {
                var package = plan.Packages[index];
                var asset = new DownloadAsset(package.Url, Path.Combine(staging, index.ToString()), ExpectedBytes: package.Size, ExpectedSha256: package.Sha256);
                var download = await downloader.DownloadAsync(asset, progress, cancellationToken).ConfigureAwait(false);
                if (!download.Succeeded) return Failed(plan.ReleaseId, $"{package.Path}: {download.Error}");
            }
            Commit(plan.Packages, staging, installRoot);
        }
        finally
        {
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }

        foreach (var package in plan.Packages) hashes[package.Path] = package.Sha256;
        var installed = new InstalledPatchState(manifest.ApplicationVersion, manifest.ReleaseId, hashes);
        await File.WriteAllTextAsync(statePath, JsonSerializer.Serialize(installed, PatchManifestCodec.Options), cancellationToken).ConfigureAwait(false);
        return new PatchApplyResult(true, true, plan.ReleaseId, plan.Packages.Count, plan.RequiresRestart);
    }

    private static void Commit(IReadOnlyList<PatchPackage> packages, string staging, string installRoot)
    {
        // Each replaced file is parked in staging as "N.previous"; on a failed move every file
        // moved so far is taken out again and the parked ones go back, newest first.
        var moved = new List<(string Target, string? Previous)>();
        try
        {
            for (var index = 0; index < packages.Count; index++)
            {
                var target = Path.Combine(installRoot, packages[index].Path);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target))!);
                string? previous = null;
                if (File.Exists(target)) File.Move(target, previous = Path.Combine(staging, index + ".previous"));
                moved.Add((target, previous));
                File.Move(Path.Combine(staging, index.ToString()), target);
            }
        }
        catch
        {
            for (var index = moved.Count - 1; index >= 0; index--)
            {
                var (target, previous) = moved[index];
                if (File.Exists(target)) File.Delete(target);
                if (previous is not null) File.Move(previous, target);
            }
            throw;
        }
    }

    private static PatchApplyResult Failed(string releaseId, string error) => new(false, false, releaseId, 0, false, error);
}
