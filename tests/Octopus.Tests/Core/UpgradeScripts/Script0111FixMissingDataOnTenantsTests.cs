/*
 * Checks that repairing a tenant with no project ids and no project environments in its JSON
 * reports nothing to change. Both the JSON and the project ids come back null.
 */
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.UpgradeScripts;
using CalvaDor.MessageContracts;

namespace Octopus.Tests.Core.UpgradeScripts;

public class Script0111FixMissingDataOnTenantsTests
{
    [Fact]
    public void RepairTenant_leaves_a_tenant_without_project_environments_untouched()
    {
        var tenant = new Script0111FixMissingDataOnTenants.TenantForProcessing
        {
            Id = "Tenants-1",
            Name = "Tenant",
            ProjectIds = new ReferenceCollection(),
            JSON = JObject.Parse("{\"Name\":\"Tenant\"}")
        };

        var (json, projectIds) = Script0111FixMissingDataOnTenants.RepairTenant(new JsonSerializerSettings(), tenant, new List<string>(), new List<string>(), Substitute.For<IUpgradeLog>());

        // Null for both values is how the repair signals that the tenant needs no update.
        Assert.Null(json);
        Assert.Null(projectIds);
    }
}
