/*
 * Command asking for a new artifact to be created, answered with a CreateArtifactResponse;
 * filename, server task and space are marked required, while source and log correlation id may be
 * left unset.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
namespace Octopus.Core.Features.Artifacts.MessageContracts
{
    [MessageContract]
    public class CreateArtifactCommand : ICommand<CreateArtifactCommand, CreateArtifactResponse>
    {
        /// <summary>
        /// Protected, so outside code must supply the three required values through the public
        /// constructor and set Source or LogCorrelationId through their properties.
        /// </summary>
        protected CreateArtifactCommand()
        {
        }

        public CreateArtifactCommand(string filename, ServerTaskId serverTaskId, SpaceId spaceId)
        {
            Filename = filename;
            ServerTaskId = serverTaskId;
            SpaceId = spaceId;
        }

        [Required]
        public string Filename { get; set; }
        [Optional]
        public string Source { get; set; }
        [Required]
        public ServerTaskId ServerTaskId { get; set; }
        [Optional]
        public CorrelationId LogCorrelationId { get; set; }
        [Required]
        public SpaceId SpaceId { get; set; }
    }
}
