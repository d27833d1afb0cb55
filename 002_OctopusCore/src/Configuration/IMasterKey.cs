/*
 * Exposes the master key bytes and whether a master key is present.
 */
namespace Octopus.Core.Configuration
{
    public interface IMasterKey
    {
        byte[] MasterKey { get; }
        bool HasMasterKey { get; }
    }
}
