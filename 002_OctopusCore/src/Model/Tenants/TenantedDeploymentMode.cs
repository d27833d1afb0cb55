namespace Octopus.Core.Model.Tenants
{
    /// <summary>
    /// How tenanted or untenanted deployments can proceed
    /// </summary>
    public enum TenantedDeploymentMode
    {
        /// <summary>
        /// No tenants are involved in the deployment (the default)
        /// </summary>
        Untenanted,
        
        /// <summary>
        /// Works for both tenanted and untenanted deployments
        /// </summary>
        TenantedOrUntenanted,
        
        /// <summary>
        /// Only works for tenanted deployments
        /// </summary>
        Tenanted
    }
}
