/*
 * Records the downloader works with: the retry policy, the asset to fetch with the checks its file
 * must pass, the result of a download and the progress reported while it runs.
 */
namespace Briritra.Next.Core.Downloads;

public sealed record DownloadPolicy(int MaximumAttempts, TimeSpan RequestTimeout, TimeSpan InitialRetryDelay)
{
    public static DownloadPolicy Default { get; } = new(3, TimeSpan.FromMinutes(10), TimeSpan.FromSeconds(2));
}

public sealed record DownloadAsset(
    Uri Source,
    string DestinationPath,
    long MinimumBytes = 0,
    long? ExpectedBytes = null,
    string? ExpectedSha256 = null,
    bool RejectTextResponses = false);

public sealed record DownloadResult(bool Succeeded, int Attempts, long Bytes, string? Sha256, string? Error = null);

public sealed record DownloadProgress(long ReceivedBytes, long? TotalBytes, int Attempt);
