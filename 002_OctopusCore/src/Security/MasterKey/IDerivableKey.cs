/*
 * Produces an encryption object from a key derived with the given salt.
 */
namespace Octopus.Core.Security.MasterKey;

public interface IDerivableKey
{
    IMasterKeyEncryption GetDerivedKey(byte[] salt);
}
