/*
 * Pairs a key id with the raw public key bytes used for validating signatures.
 */
namespace Octopus.Core.Infrastructure.Signing
{
    public record PublicSigningKey(string KeyId, byte[] PublicKey);
}
