/*
 * Wraps the VariablesScopedToDocumentResource answering the single-machine variable-scope request.
 */
using Octopus.Core.Features.Variables;
using CalvaDor.MessageContracts;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;

[MessageContract]
public class GetVariablesScopedToSingleDeploymentTargetResponse
{
    /// <summary>
    /// The empty constructor leaves Resource null until its setter runs.
    /// </summary>
    protected GetVariablesScopedToSingleDeploymentTargetResponse()
    {
    }

    public GetVariablesScopedToSingleDeploymentTargetResponse(VariablesScopedToDocumentResource resource)
    {
        Resource = resource;
    }

    [Required]
    public VariablesScopedToDocumentResource Resource { get; set; } = null!;
}
