/*
 * Reads the signed manifest envelope from JSON, imports the publisher's P-256 public key from PEM,
 * and gives the exact bytes a manifest signature covers: the manifest serialized with the fixed
 * JSON options below, enums written as names.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Briritra.Next.Core.Patching;

public static class PatchManifestCodec
{
    internal static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };

    public static SignedPatchManifest DeserializeEnvelope(string json) =>
        JsonSerializer.Deserialize<SignedPatchManifest>(json, Options) ?? throw new InvalidDataException("패치 정보가 비어 있습니다.");

    public static byte[] GetSignedBytes(PatchManifest manifest) => JsonSerializer.SerializeToUtf8Bytes(manifest, Options);

    public static ECDsa ImportPublicKey(string pem)
    {
        var key = ECDsa.Create();
        try
        {
            key.ImportFromPem(pem);
            return key;
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }
}
