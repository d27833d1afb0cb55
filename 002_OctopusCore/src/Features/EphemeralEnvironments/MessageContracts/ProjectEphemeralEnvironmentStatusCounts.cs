/*
 * Mutable tally with one integer per provisioning state, each starting at zero until a caller
 * increments or assigns it.
 */
namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts;

public class ProjectEphemeralEnvironmentStatusCounts
{
    public int NotProvisioned { get; set; }
    public int Provisioning { get; set; }
    public int Provisioned { get; set; }
    public int ProvisioningFailed { get; set; }
    public int Deprovisioning { get; set; }
    public int Deprovisioned { get; set; }
    
    public int DeprovisioningFailed { get; set; }
}
