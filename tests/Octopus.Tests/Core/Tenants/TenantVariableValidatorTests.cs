/*
 * Checks that the tenant variable validator accepts a common variable value whose scope holds a
 * null environment list, treating that value as unscoped. The posted value targets an existing
 * template of LibraryVariableSets-1. That set is given one environment and one matching template,
 * so only the scope handling decides the outcome.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using Octopus.Core.Features.Tenants.MessageContracts;
using Octopus.Core.Features.Tenants.Variables;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;

namespace Octopus.Tests.Core.Tenants;

public class TenantVariableValidatorTests
{
    [Fact]
    public void A_value_whose_scope_has_no_environment_list_is_valid_as_unscoped()
    {
        // The case under test is a CommonVariableScope built with null, not with an empty
        // collection.
        var posted = new TenantCommonVariablePayload(new LibraryVariableSetId("LibraryVariableSets-1"), "Templates-1", new PropertyValueResource("abc"), new CommonVariableScope(null));
        var environments = new Dictionary<string, ReadOnlyReferenceCollection<DeploymentEnvironmentId>> { ["LibraryVariableSets-1"] = new[] { new DeploymentEnvironmentId("Environments-1") }.ToReadOnlyReferenceCollection() };
        var templates = new Dictionary<string, IReadOnlyList<ActionTemplateParameter>> { ["LibraryVariableSets-1"] = [new ActionTemplateParameter("Name") { Id = "Templates-1" }] };

        var result = new TenantVariableValidator().Validate([posted], [], environments, templates);

        Assert.True(result.IsValid);
    }
}
