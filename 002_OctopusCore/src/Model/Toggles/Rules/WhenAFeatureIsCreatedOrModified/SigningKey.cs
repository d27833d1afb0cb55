/*
 * Record of a signing key's public key bytes, id and algorithm.
 */
namespace Octopus.Core.Model.Toggles.Rules.WhenAFeatureIsCreatedOrModified
{
    public record SigningKey(byte[] PublicKey, string KeyId, string Algorithm);
}
