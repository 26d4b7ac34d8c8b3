/*
 * Record tying a challenge identifier to nonce bytes and an expiry instant.
 */
namespace Briritra.Next.Core.Security;

public sealed record DeviceChallenge(
    string ChallengeId,
    byte[] Nonce,
    DateTimeOffset ExpiresAt);
