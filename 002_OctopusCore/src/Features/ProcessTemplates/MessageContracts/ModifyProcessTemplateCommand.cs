/*
 * A command carrying new content for the template named by Slug on a Git ref: its name, full lists
 * of deployment steps and parameters, and optional description and icon. It is answered with a
 * ProcessTemplateResource. Description, Icon and ChangeDescription are not in the constructor, so
 * they stay null unless set afterwards.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Icons;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.ProcessTemplates.MessageContracts
{
    [MessageContract]
    public class ModifyProcessTemplateCommand : ICommand<ModifyProcessTemplateCommand, ProcessTemplateResource>
    {
        protected ModifyProcessTemplateCommand() { }
        public ModifyProcessTemplateCommand(string slug, GitUnknownRef gitRef, string name, IList<DeploymentStepResource> steps, IList<ProcessTemplateParameterResource> parameters)
        {
            Slug = slug;
            GitRef = gitRef;
            Name = name;
            Steps = steps;
            Parameters = parameters;
        }

        [Required]
        public string Slug { get; set; } = null!;
        
        /// <summary>
        /// Here GitRef is non-nullable with a null! initializer, so the protected constructor
        /// leaves it null even though its type says otherwise.
        /// </summary>
        [Required]
        public GitUnknownRef GitRef { get; set; } = null!;
        [Required]
        public string Name { get; set; } = null!;
        [Optional]
        public string? Description { get; set; }
        [Optional]
        public IconResource? Icon { get; set; }
        [Required]
        public IList<DeploymentStepResource> Steps { get; set; } = null!;
        [Required]
        public IList<ProcessTemplateParameterResource> Parameters { get; set; } = null!;

        [Optional]
        public string? ChangeDescription { get; set; }
    }
}
