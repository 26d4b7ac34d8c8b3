/*
 * Declares the platforms and package kinds an update package can target, and checks a manifest's
 * ECDSA SHA-256 signature against the publisher's public key.
 */
using System.Security.Cryptography;

namespace Briritra.Next.Core.Patching;

public enum PatchPlatform { Unknown, Any, Windows, MacOS, Web }
public enum PatchPackageKind { Content, Configuration, UserInterface, Application }

public static class PatchManifestVerifier
{
    /// <summary>
    /// 서명이 공개키로 검증되면 true, 서명이 다르거나 base64가 아니면 false.
    /// </summary>
    public static bool Verify(SignedPatchManifest envelope, ECDsa publicKey)
    {
        byte[] signature;
        try { signature = Convert.FromBase64String(envelope.Signature); }
        catch (FormatException) { return false; }
        return publicKey.VerifyData(PatchManifestCodec.GetSignedBytes(envelope.Manifest), signature, HashAlgorithmName.SHA256);
    }
}
