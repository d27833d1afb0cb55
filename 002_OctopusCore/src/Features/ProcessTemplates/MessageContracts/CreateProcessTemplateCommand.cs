/*
 * A message contract asking for a new process template on a Git ref, with ProcessTemplateResource
 * as its response type argument. Only Name and GitRef go through the constructor; Description and
 * ChangeDescription are marked [Optional] and stay null unless set afterwards.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.ProcessTemplates.MessageContracts
{
    [MessageContract]
    public class CreateProcessTemplateCommand : ICommand<CreateProcessTemplateCommand, ProcessTemplateResource> 
    {
        protected CreateProcessTemplateCommand() { }
        public CreateProcessTemplateCommand(GitUnknownRef gitRef, string name)
        {
            GitRef = gitRef;
            Name = name;
        }
        [Required]
        public GitUnknownRef? GitRef { get; set; }
        [Required]
        public string Name { get; set; } = null!;
        
        [Optional]
        public string? Description { get; set; }

        [Optional]
        public string? ChangeDescription { get; set; }
    }
}
