/*
 * Whether build information was created, modified or already existing.
 */
namespace Octopus.Core.Features.BuildInformation
{
    public enum CreateBuildInformationResponseMode
    {
        Created,
        Modified,
        Existing
    }
}
