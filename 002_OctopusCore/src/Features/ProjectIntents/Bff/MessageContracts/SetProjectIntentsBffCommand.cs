/*
 * Command contract that carries a full intents resource to store, together with a space id.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProjectIntents.Bff.MessageContracts
{
    [MessageContract]
    public class SetProjectIntentsBffCommand : ICommand<SetProjectIntentsBffCommand, SetProjectIntentsBffResponse>
    {
        /// <summary>
        /// The handler reads ProjectId from this resource to find or create the matching intents
        /// document.
        /// </summary>
        [Required]
        public ProjectIntentsResource ProjectIntents { get; set; }

        [Required]
        public SpaceId SpaceId { get; set; }
    }
}
