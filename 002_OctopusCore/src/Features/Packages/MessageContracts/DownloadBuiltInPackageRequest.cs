/*
 * Request to download one built-in package by its PackageId within a space, answered by
 * DownloadBuiltInPackageResponse.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Packages.MessageContracts
{
    [MessageContract]
    public class DownloadBuiltInPackageRequest : IRequest<DownloadBuiltInPackageRequest, DownloadBuiltInPackageResponse>, ISpaceScoped
    {
        /// <summary>
        /// Leaves both required properties null; only the public constructor fills them.
        /// </summary>
        protected DownloadBuiltInPackageRequest()
        {
        }
        
        public DownloadBuiltInPackageRequest(SpaceId spaceId, PackageId id)
        {
            SpaceId = spaceId;
            Id = id;
        }

        [Required]
        public SpaceId SpaceId { get; set; } = null!;

        [Required]
        public PackageId Id { get; set; } = null!;
    }
}
