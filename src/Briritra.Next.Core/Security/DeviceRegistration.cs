/*
 * Record holding account and device identifiers, device name, platform and raw public key bytes.
 */
namespace Briritra.Next.Core.Security;

public sealed record DeviceRegistration(
    string AccountId,
    string DeviceId,
    string DeviceName,
    string Platform,
    byte[] PublicKey);
