/*
 * An empty API resource type for NuGet packages that adds nothing to Resource.
 */
using Octopus.Data.Resources;

namespace CalvaDor.Web.Api.NuGet
{
    class NuGetPackageResource : Resource
    {
    }
}
