/*
 * Message contract asking for a new project template to be created at a Git reference. Its generic
 * interface pairs it with the create response type. Name and GitRef are marked required, while
 * description, icon and change description are optional and may stay null.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Icons;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.ProjectTemplates.MessageContracts;

[MessageContract]
public class CreateProjectTemplateCommand : ICommand<CreateProjectTemplateCommand, CreateProjectTemplateResponse>, ISystemScoped
{
    [Required]
    public GitUnknownRef GitRef { get; set; }

    [Required]
    public string Name { get; set; }

    [Optional]
    public string? Description { get; set; }

    [Optional]
    public IconResource? Icon { get; set; }

    [Optional]
    public string? ChangeDescription { get; set; }

    protected CreateProjectTemplateCommand()
    {
    }

    /// <summary>
    /// Sets only the two required values; the optional ones stay null until assigned through their
    /// setters.
    /// </summary>
    public CreateProjectTemplateCommand(GitUnknownRef gitRef, string name)
    {
        GitRef = gitRef;
        Name = name;
    }
}
