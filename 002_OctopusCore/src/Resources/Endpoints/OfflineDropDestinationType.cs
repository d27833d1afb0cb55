/*
 * Two destination kinds; Artifact is value 0 and so the default.
 */
namespace Octopus.Core.Resources.Endpoints
{
    public enum OfflineDropDestinationType
    {
        Artifact,
        FileSystem
    }
}
