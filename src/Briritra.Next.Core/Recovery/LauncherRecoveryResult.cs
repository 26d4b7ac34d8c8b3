/*
 * Outcome record with success and change flags, release, replaced-file count, backup path and
 * error.
 */
namespace Briritra.Next.Core.Recovery;

public sealed record LauncherRecoveryResult(
    bool Succeeded,
    bool Changed,
    string ReleaseId,
    int ReplacedFileCount,
    string BackupPath,
    string Error);
