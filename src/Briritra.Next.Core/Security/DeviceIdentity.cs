/*
 * Turns device trait strings into a lowercase hex HMAC-SHA256 keyed with a server salt.
 */
using System.Security.Cryptography;
using System.Text;

namespace Briritra.Next.Core.Security;

public static class DeviceIdentity
{
    /// <summary>
    /// 기기 식별 정보를 서버 비밀값으로 해시한다.
    /// </summary>
    public static string HashFingerprint(IEnumerable<string> components, ReadOnlySpan<byte> serverSalt)
    {
        // Blanks are dropped and the rest trimmed and upper-cased, so " a ", "", "b" becomes
        // "A|B".
        var normalized = string.Join("|", components
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim().ToUpperInvariant()));

        // Throws when no non-blank component remains.
        if (normalized.Length == 0)
        {
            throw new InvalidOperationException("기기 식별 정보가 없습니다.");
        }

        using var hmac = new HMACSHA256(serverSalt.ToArray());
        var bytes = Encoding.UTF8.GetBytes(normalized);
        // The 32-byte MAC becomes 64 lowercase hex characters.
        return Convert.ToHexString(hmac.ComputeHash(bytes)).ToLowerInvariant();
    }
}
