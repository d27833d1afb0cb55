/*
 * Sets the master key from raw bytes and returns a bool.
 */
namespace Octopus.Core.Configuration
{
    public interface IWritableMasterKeyConfiguration : IMasterKey
    {
        bool SetMasterKey(byte[] data);
    }
}
