/*
 * Record pairing challenge and device identifiers with raw signature bytes.
 */
namespace Briritra.Next.Core.Security;

public sealed record DeviceProof(
    string ChallengeId,
    string DeviceId,
    byte[] Signature);
