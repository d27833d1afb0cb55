/*
 * Hands access checks for DeploymentVariables, keyed by VariableSetIdentifier, to the custom
 * DeploymentVariablesRestriction instead of conventional permission rules.
 */
using Octopus.Core.Model.Variables;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class DeploymentVariablesRestrictionDefinition : SpaceDocumentRestrictionDefinition<DeploymentVariables, VariableSetIdentifier>
{
    protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<DeploymentVariables, VariableSetIdentifier> restrictionBuilder)
    {
        return restrictionBuilder.AddCustomRestriction<DeploymentVariablesRestriction>();
    }
}
