/*
 * A message contract asking to delete the template named by Slug on a Git ref, with an optional
 * ChangeDescription attached. Its reply type, DeleteProcessTemplateResponse, is declared alongside
 * it.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.ProcessTemplates.MessageContracts
{
    [MessageContract]
    public class DeleteProcessTemplateCommand : ICommand<DeleteProcessTemplateCommand, DeleteProcessTemplateResponse>
    {
        protected DeleteProcessTemplateCommand() { }
        public DeleteProcessTemplateCommand(string slug, GitUnknownRef gitRef)
        {
            Slug = slug;
            GitRef = gitRef;
        }
        [Required]
        public string Slug { get; set; } = null!;
        [Required]
        public GitUnknownRef? GitRef { get; set; }
        
        [Optional]
        public string? ChangeDescription { get; set; }
    }

    /// <summary>
    /// An empty contract with no properties, so an instance of it is the whole reply.
    /// </summary>
    [MessageContract]
    public class DeleteProcessTemplateResponse
    {
        public DeleteProcessTemplateResponse()
        {
        }
    }
}
