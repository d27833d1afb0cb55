/*
 * Space-scoped command to delete one build information record, identified by the space it belongs
 * to and its BuildInformationId. Its response carries no data.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.BuildInformation.MessageContracts
{
    [MessageContract]
    public class DeleteBuildInformationCommand : ICommand<DeleteBuildInformationCommand, DeleteBuildInformationResponse>, ISpaceScoped
    {
        [Required]
        public SpaceId SpaceId { get; set; } = null!;
        [Required]
        public BuildInformationId Id { get; set; } = null!;

        public DeleteBuildInformationCommand(SpaceId spaceId, BuildInformationId id)
        {
            SpaceId = spaceId;
            Id = id;
        }

        /// <summary>
        /// The protected constructor leaves both ids unset; the public one sets them.
        /// </summary>
        protected DeleteBuildInformationCommand()
        {
        }
    }
}
