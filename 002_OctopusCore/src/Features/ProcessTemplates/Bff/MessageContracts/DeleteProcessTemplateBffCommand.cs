using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.ProcessTemplates;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;

/// <summary>
/// Deletes the template identified by Id; the identifier includes the git ref as well as the slug.
/// </summary>
public class DeleteProcessTemplateBffCommand : ICommand<DeleteProcessTemplateBffCommand, DeleteProcessTemplateBffResponse>, ICommandMessageContract
{
    // Here for unit testing
    // ReSharper disable once UnusedMember.Local
    protected DeleteProcessTemplateBffCommand()
    {
    }

    /// <summary>
    /// Id carries both the git ref and slug, so the same slug on another branch is a different
    /// target.
    /// </summary>
    public DeleteProcessTemplateBffCommand(ProcessTemplateIdentifier id)
    {
        Id = id;
    }

    [Required]
    [Description("ID of the process template to delete")]
    public ProcessTemplateIdentifier Id { get; set; } = null!;

    /// <summary>
    /// The change headline for git commit message(Example: "A new way of deploying an updated application.", "A fix for a bug in the deployment process.", "A new way of deploying an updated application.", "A fix for a bug in the deployment process.")
    /// </summary>
    [Optional]
    public string? ChangeDescription { get; set; }
}
