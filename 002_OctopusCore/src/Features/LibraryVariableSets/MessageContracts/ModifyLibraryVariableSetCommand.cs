/*
 * Command message for editing a library variable set within a space. It carries the set's space,
 * id and name, plus an optional description, version and templates.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Variables;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.LibraryVariableSets.MessageContracts
{
    [MessageContract] 
    public class ModifyLibraryVariableSetCommand : ICommand<ModifyLibraryVariableSetCommand, ModifyLibraryVariableSetResponse>, ISpaceScoped
    {
        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public LibraryVariableSetId Id { get; set; }

        [Required]
        public string Name { get; set; }

        [Optional]
        public string Description { get; set; }

        [Optional]
        public int? Version { get; set; }

        /// <summary>
        /// Defaults to an empty array, so a command built without templates carries an empty list
        /// rather than null.
        /// </summary>
        [Optional] public ActionTemplateParameterResource[] Templates { get; set; } = Array.Empty<ActionTemplateParameterResource>();

        protected ModifyLibraryVariableSetCommand()
        {
        }

        /// <summary>
        /// Only the three required values are set here; Description, Version and Templates keep
        /// their defaults until assigned.
        /// </summary>
        public ModifyLibraryVariableSetCommand(SpaceId spaceId, LibraryVariableSetId id, string name)
        {
            SpaceId = spaceId;
            Id = id;
            Name = name;
        }
    }
}
