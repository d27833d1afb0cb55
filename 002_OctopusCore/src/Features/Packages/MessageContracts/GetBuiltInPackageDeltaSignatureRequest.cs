/*
 * Request for the signature of one version of a built-in package, identified by space, PackageId
 * and version string. It is answered with a PackageSignatureResource.
 */
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Packages.MessageContracts
{
    [MessageContract]
    public class GetBuiltInPackageDeltaSignatureRequest : IRequest<GetBuiltInPackageDeltaSignatureRequest, GetBuiltInPackageDeltaSignatureResponse>, ISpaceScoped
    {
        protected GetBuiltInPackageDeltaSignatureRequest() { }
        
        /// <summary>
        /// Version is kept as a raw string. No parsing or format check happens here, so a malformed
        /// or unknown version can only fail wherever the request is handled.
        /// </summary>
        public GetBuiltInPackageDeltaSignatureRequest(SpaceId spaceId, PackageId packageId, string version)
        {
            SpaceId = spaceId;
            PackageId = packageId;
            Version = version;
        }

        [Required]
        public SpaceId SpaceId { get; set; } = null!;

        [Required]
        public PackageId PackageId { get; set; } = null!;

        [Required]
        public string Version { get; set; } = null!;
    }
}
