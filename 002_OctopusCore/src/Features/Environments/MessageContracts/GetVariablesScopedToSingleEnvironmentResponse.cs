/*
 * Wraps the VariablesScopedToDocumentResource returned for a single-environment variables request.
 * Resource is Required and is set by the public constructor.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Variables;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Environments.MessageContracts;

[MessageContract]
public class GetVariablesScopedToSingleEnvironmentResponse
{
    protected GetVariablesScopedToSingleEnvironmentResponse()
    {
    }

    public GetVariablesScopedToSingleEnvironmentResponse(VariablesScopedToDocumentResource resource)
    {
        Resource = resource;
    }

    [Required] public VariablesScopedToDocumentResource Resource { get; set; }
}
