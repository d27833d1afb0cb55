/*
 * Request for a process template's icon, keyed only by the template identifier. The public
 * constructor sets it, and the protected one leaves it unset.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.ProcessTemplates;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;

public class GetProcessTemplateIconBffRequest : IRequest<GetProcessTemplateIconBffRequest, GetProcessTemplateIconBffResponse>
{
    public GetProcessTemplateIconBffRequest(ProcessTemplateIdentifier id)
    {
        Id = id;
    }

    protected GetProcessTemplateIconBffRequest()
    {
    }

    [Required] public ProcessTemplateIdentifier Id { get; set; }
}
