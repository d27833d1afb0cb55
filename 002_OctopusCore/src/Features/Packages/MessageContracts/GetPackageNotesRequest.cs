/*
 * Request for the notes of one package version. Unlike the built-in package requests, it names the
 * feed and the package with plain strings rather than typed ids.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Packages.MessageContracts
{
    [MessageContract]
    public class GetPackageNotesRequest : IRequest<GetPackageNotesRequest, GetPackageNotesResponse>, ISpaceScoped
    {
        protected GetPackageNotesRequest() {}
        
        /// <summary>
        /// Arguments map in order to space, feed, package and version. Swapping the three strings
        /// still compiles, because they share one type.
        /// </summary>
        public GetPackageNotesRequest(SpaceId spaceId, string feedId, string packageId, string version)
        {
            SpaceId = spaceId;
            FeedId = feedId;
            PackageId = packageId;
            Version = version;
        }

        [Required]
        public SpaceId SpaceId { get; set; } = null!;
        
        [Required]
        public string FeedId { get; set; } = null!;
        
        [Required]
        public string PackageId { get; set; } = null!;

        [Required]
        public string Version { get; set; } = null!;
    }
}
