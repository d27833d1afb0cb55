/*
 * Carries a request to create a project template at a Git reference, with a required name and an
 * optional description and change description. It doubles as a commit command and a command
 * answered by CreateProjectTemplateBffResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Base;
using CalvaDor.MessageContracts.Base.Attributes;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.ProjectTemplates.Bff.MessageContracts
{
    public class CreateProjectTemplateBffCommand : ICommitCommand, ICommand<CreateProjectTemplateBffCommand, CreateProjectTemplateBffResponse>
    {
        [Required]
        public GitUnknownRef GitRef { get; set; }

        [Required]
        public string Name { get; set; }

        [Optional]
        public string? Description { get; set; }

        [Optional]
        public string? ChangeDescription { get; set; }

        /// <summary>
        /// Private, so outside code must use the public constructor; null! only silences nullable
        /// warnings, and every property starts null.
        /// </summary>
        CreateProjectTemplateBffCommand()
        {
            this.GitRef = null!;
            this.Name = null!;
            this.Description = null!;
            this.ChangeDescription = null!;
        }

        /// <summary>
        /// Sets only the two required members; Description and ChangeDescription stay null until
        /// assigned.
        /// </summary>
        public CreateProjectTemplateBffCommand(GitUnknownRef gitRef, string name)
        {
            this.GitRef = gitRef;
            this.Name = name;
        }
    }
}
