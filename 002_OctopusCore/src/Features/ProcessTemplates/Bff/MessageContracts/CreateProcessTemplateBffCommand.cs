/*
 * Command to create a process template at a git ref. Name and GitRef are required, while
 * Description and ChangeDescription are optional. Handling it yields a
 * CreateProcessTemplateBffResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;

public class CreateProcessTemplateBffCommand : ICommand<CreateProcessTemplateBffCommand, CreateProcessTemplateBffResponse>, ICommandMessageContract
{
    /// <summary>
    /// The private parameterless constructor below leaves both required properties unset.
    /// </summary>
    public CreateProcessTemplateBffCommand(GitUnknownRef gitRef, string name)
    {
        GitRef = gitRef;
        Name = name;
    }

    // Here for unit testing
    // ReSharper disable once UnusedMember.Local
    CreateProcessTemplateBffCommand()
    {
    }

    [Required]
    public GitUnknownRef GitRef { get; set; }

    [Required]
    public string Name { get; set; }

    [Optional]
    public string? Description { get; set; }

    [Optional]
    public string? ChangeDescription { get; set; }
}
