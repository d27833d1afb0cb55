/*
 * Command asking to delete several packages of one space in a single message. ICommand ties it to
 * the empty BulkDeletePackagesResponse, and both of its properties carry [Required].
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Packages.MessageContracts
{
    [MessageContract]
    public class BulkDeletePackagesCommand : ICommand<BulkDeletePackagesCommand, BulkDeletePackagesResponse>, ISpaceScoped
    {
        /// <summary>
        /// Stores the array reference as given; nothing here checks for an empty array or repeated
        /// ids.
        /// </summary>
        public BulkDeletePackagesCommand(SpaceId spaceId, PackageId[] ids)
        {
            SpaceId = spaceId;
            Ids = ids;
        }

        protected BulkDeletePackagesCommand()
        {
        }

        [Required]
        public SpaceId SpaceId { get; set; } = null!;

        [Required]
        public PackageId[] Ids { get; set; } = null!;
    }
}
