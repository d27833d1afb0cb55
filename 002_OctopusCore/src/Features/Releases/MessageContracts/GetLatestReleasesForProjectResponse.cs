/*
 * Reply listing a project's latest releases as an array of LatestReleaseResource, set through the
 * constructor or the setter.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Releases.MessageContracts
{
    [MessageContract]
    public class GetLatestReleasesForProjectResponse
    {
        protected GetLatestReleasesForProjectResponse()
        {
        }

        public GetLatestReleasesForProjectResponse(LatestReleaseResource[] releases)
        {
            Releases = releases;
        }

        [Required]
        public LatestReleaseResource[] Releases { get; set; }
    }
}
