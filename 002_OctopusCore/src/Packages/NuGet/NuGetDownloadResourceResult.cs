/*
 * Holds the outcome status of a package download, fixed at construction.
 */
using NuGet.Protocol.Core.Types;

namespace Octopus.Core.Packages.NuGet
{
    public class NuGetDownloadResourceResult
    {
        public NuGetDownloadResourceResult(DownloadResourceResultStatus status)
        {
            Status = status;
        }
        
        public DownloadResourceResultStatus Status { get; }
    }
}
