/*
 * Pairs a key id with the raw private key bytes used for signing.
 */
namespace Octopus.Core.Infrastructure.Signing
{
    public record PrivateSigningKey(string KeyId, byte[] PrivateKey);
}
