namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// Whether a project deploys with tenants, without, or both ways.
/// </summary>
public enum ExecutionsTenantedDeploymentMode
{
    Untenanted,
    TenantedOrUntenanted,
    Tenanted
}
