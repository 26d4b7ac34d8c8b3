/*
 * Defines a cancellable asynchronous store that supplies the device public key and signs challenge
 * bytes.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace Briritra.Next.Core.Security;

public interface IDeviceKeyStore
{
    ValueTask<byte[]> GetOrCreatePublicKeyAsync(CancellationToken cancellationToken);
    ValueTask<byte[]> SignAsync(ReadOnlyMemory<byte> challenge, CancellationToken cancellationToken);
}
