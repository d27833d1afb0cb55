/*
 * Defines the message pair for creating a library variable set in a space. The command carries the
 * space, name, optional description, template parameters and content type, and the response
 * returns the created set as a resource; ICommand names the response type, which ties the two
 * together.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using Octopus.Core.Validation;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.LibraryVariableSets;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Actions.Templates;

namespace Octopus.Core.Features.LibraryVariableSets.MessageContracts
{
    [MessageContract]
    public class CreateLibraryVariableSetsCommand
        : ICommand<CreateLibraryVariableSetsCommand, CreateLibraryVariableSetsResponse>
    {
        /// <summary>
        /// Leaves SpaceId, Name and Description unassigned; only Templates gets a value, from its
        /// initializer.
        /// </summary>
        protected CreateLibraryVariableSetsCommand()
        {
        }

        public CreateLibraryVariableSetsCommand(SpaceId spaceId, string name)
        {
            SpaceId = spaceId;
            Name = name;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public string Name { get; set; }

        [Optional]
        public string? Description { get; set; }

        [Optional]
        public ActionTemplateParameterResource[] Templates { get; set; } = Array.Empty<ActionTemplateParameterResource>();
        
        [Optional]
        public VariableSetContentType ContentType { get; set; }
    }
    [MessageContract]
    public class CreateLibraryVariableSetsResponse
    {
        protected CreateLibraryVariableSetsResponse()
        {
        }

        public CreateLibraryVariableSetsResponse(LibraryVariableSetResource resource)
        {
            Resource = resource;
        }
    
        [Required]
        public LibraryVariableSetResource Resource { get; set; }
    }
}
