/*
 * Command to delete a project template, found by a plain string slug at a Git reference, with an
 * optional change description. Its generic interface pairs it with the empty delete response.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.ProjectTemplates.MessageContracts;

[MessageContract]
public class DeleteProjectTemplateCommand : ICommand<DeleteProjectTemplateCommand, DeleteProjectTemplateResponse>, ISystemScoped
{
    protected DeleteProjectTemplateCommand()
    {
    }

    public DeleteProjectTemplateCommand(string slug, GitUnknownRef gitRef)
    {
        Slug = slug;
        GitRef = gitRef;
    }

    /// <summary>
    /// A plain string here, while the read requests in this document take a typed
    /// ProjectTemplateSlug.
    /// </summary>
    [Required]
    public string Slug { get; set; }

    [Required]
    public GitUnknownRef GitRef { get; set; }

    [Optional]
    public string? ChangeDescription { get; set; }
}
