/*
 * Sets the server URI from a string.
 */
namespace Octopus.Core.Configuration
{
    public interface IWriteableServerConfigurationStore
    {
        void SetServerUri(string serverUri);
    }
}
