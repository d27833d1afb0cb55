/*
 * Contract for getting and setting the master key as raw bytes.
 */
namespace Octopus.Core.Configuration
{
    public interface IMasterKeyConfiguration
    {
        byte[] MasterKey { get; set; }
    }
}
