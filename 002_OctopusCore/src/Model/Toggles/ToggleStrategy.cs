/*
 * Enums choosing environment-wide or targeted toggling, and all or specific tenants.
 */
namespace Octopus.Core.Model.Toggles;
public enum ToggleStrategy
{
    EntireEnvironment,
    Targeted
}

public enum TenantTargetingStrategy
{
    AllTenants,
    SpecificTenants
}
