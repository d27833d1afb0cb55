/*
 * Message that asks for a set of build information records in one space to be deleted together; it
 * carries the record ids and the space id.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.BuildInformation.MessageContracts
{
    [MessageContract]
    public class BulkDeleteBuildInformationCommand : ICommand<BulkDeleteBuildInformationCommand, BulkDeleteBuildInformationResponse>,
                                                     ISpaceScoped
    {
        public const string CommandDescription = "Bulk deletes specific Build Information records.";

        /// <summary>
        /// The protected parameterless constructor lets the object be made empty and then filled
        /// through its setters.
        /// </summary>
        protected BulkDeleteBuildInformationCommand()
        {
        }

        public BulkDeleteBuildInformationCommand(BuildInformationId[] ids, SpaceId spaceId)
        {
            Ids = ids;
            SpaceId = spaceId;
        }

        [Required]
        public SpaceId SpaceId { get; set; }
        /// <summary>
        /// Both the space and the id array are marked Required, so each must be supplied.
        /// </summary>
        [Required]
        public BuildInformationId[] Ids { get; set; }
    }
}
