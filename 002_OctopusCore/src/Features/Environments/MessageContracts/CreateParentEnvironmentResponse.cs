/*
 * Answers CreateParentEnvironmentCommand with only the new environment's id, not a full resource
 * as CreateEnvironmentResponse returns; the protected constructor leaves Id at its default.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Features.Environments.MessageContracts;

[MessageContract]
public class CreateParentEnvironmentResponse
{
    protected CreateParentEnvironmentResponse()
    {
    }

    public CreateParentEnvironmentResponse(
        DeploymentEnvironmentId id)
    {
        Id = id;
    }

    [Required]
    public DeploymentEnvironmentId Id { get; set; }
}
