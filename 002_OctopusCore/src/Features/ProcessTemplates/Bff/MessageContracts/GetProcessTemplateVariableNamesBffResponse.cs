/*
 * Response carrying the list of variable names for a process template. The list is required, which
 * only rules out null, so an empty list still satisfies it.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;

public class GetProcessTemplateVariableNamesBffResponse : IResponse
{
    public GetProcessTemplateVariableNamesBffResponse(List<string> variableNames)
    {
        VariableNames = variableNames;
    }

    [Required]
    public List<string> VariableNames { get; set; }
}
