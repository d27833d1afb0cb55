/*
 * Fetches release notes for one package version in a feed, wrapped in a Result.
 */
using Octopus.Core.Resources;
using Octopus.Core.Util;

namespace CalvaDor.Web.Api.Services
{
    public interface IPackageNotesRetriever
    {
        Result<string> TryGetReleaseNotes(string feedId, string packageId, string version);
    }
}
