/*
 * Provisioning lifecycle of a project in an ephemeral environment, with failure states.
 */
namespace Octopus.Core.Model.Environments;

public enum EphemeralEnvironmentProjectStatus
{
    NotProvisioned,
    Provisioning,
    Provisioned,
    ProvisioningFailed,
    Deprovisioning,
    Deprovisioned,
    DeprovisioningFailed
}
