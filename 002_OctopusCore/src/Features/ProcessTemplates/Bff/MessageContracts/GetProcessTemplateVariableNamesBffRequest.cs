/*
 * Request for the variable names of a process template, identified by slug and a GitUnknownRef. It
 * has no parameterless constructor, so deserialization must go through the public one.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;

public class GetProcessTemplateVariableNamesBffRequest : IRequest<GetProcessTemplateVariableNamesBffRequest, GetProcessTemplateVariableNamesBffResponse>
{
    public GetProcessTemplateVariableNamesBffRequest(string slug, GitUnknownRef gitRef)
    {
        Slug = slug;
        GitRef = gitRef;
    }

    [Required]
    public string Slug { get; set; }
    [Required]
    public GitUnknownRef GitRef { get; set; }
}
