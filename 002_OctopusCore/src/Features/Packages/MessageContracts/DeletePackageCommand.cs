/*
 * Command to delete one package, paired with an empty DeletePackageResponse. The command has no
 * constructor, so SpaceId and Id stay null until a caller or deserializer sets them.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Packages.MessageContracts
{
    [MessageContract]
    public class DeletePackageCommand : ICommand<DeletePackageCommand, DeletePackageResponse>, ISpaceScoped
    {
        [Required]
        public SpaceId SpaceId { get; set; } = null!;

        [Required]
        public PackageId Id { get; set; } = null!;
    }

    [MessageContract]
    public class DeletePackageResponse
    {
    }
}
