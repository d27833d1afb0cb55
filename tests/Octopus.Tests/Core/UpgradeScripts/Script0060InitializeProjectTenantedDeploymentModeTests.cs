/*
 * Checks that initializing a project's tenanted deployment mode keeps a value already present in
 * its JSON, even when multi-tenancy is not yet enabled.
 */
using Newtonsoft.Json.Linq;
using Octopus.Core.UpgradeScripts;

namespace Octopus.Tests.Core.UpgradeScripts;

public class Script0060InitializeProjectTenantedDeploymentModeTests
{
    /// <summary>
    /// Subclass that exposes the protected initialization method, so it can be called directly on a
    /// JSON string.
    /// </summary>
    class Script : Script0060InitializeProjectTenantedDeploymentMode
    {
        public string Initialize(string json, bool isMultiTenancyAlreadyEnabled) => InitializeProjectTenantedDeploymentMode(json, isMultiTenancyAlreadyEnabled);
    }

    [Fact]
    public void An_existing_tenanted_deployment_mode_is_kept()
    {
        var json = new Script().Initialize("{\"Id\":\"Projects-1\",\"TenantedDeploymentMode\":\"Tenanted\"}", false);

        Assert.Equal("Tenanted", (string?)JObject.Parse(json)["TenantedDeploymentMode"]);
    }
}
