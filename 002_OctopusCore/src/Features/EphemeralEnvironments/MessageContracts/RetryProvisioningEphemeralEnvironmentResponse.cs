/*
 * Response to the provisioning retry command, carrying the resulting ephemeral environment runbook
 * run. The property is required and settable, and the protected constructor leaves it unset.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts;

[MessageContract]
public class RetryProvisioningEphemeralEnvironmentResponse
{
    public RetryProvisioningEphemeralEnvironmentResponse(EphemeralEnvironmentRunbookRun provisioningRun)
    {
        ProvisioningRun = provisioningRun;
    }

    protected RetryProvisioningEphemeralEnvironmentResponse()
    {
    }

    [Required]
    public EphemeralEnvironmentRunbookRun ProvisioningRun { get; set; }
}
