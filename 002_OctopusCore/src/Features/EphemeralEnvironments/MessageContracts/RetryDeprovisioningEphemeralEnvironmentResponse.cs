/*
 * Response to the deprovisioning retry command, carrying the resulting ephemeral environment
 * runbook run. The property is required and settable, and the protected constructor leaves it
 * unset.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts;

[MessageContract]
public class RetryDeprovisioningEphemeralEnvironmentResponse
{
    public RetryDeprovisioningEphemeralEnvironmentResponse(EphemeralEnvironmentRunbookRun deprovisioningRun)
    {
        DeprovisioningRun = deprovisioningRun;
    }

    protected RetryDeprovisioningEphemeralEnvironmentResponse()
    {
    }

    [Required]
    public EphemeralEnvironmentRunbookRun DeprovisioningRun { get; set; }
}
