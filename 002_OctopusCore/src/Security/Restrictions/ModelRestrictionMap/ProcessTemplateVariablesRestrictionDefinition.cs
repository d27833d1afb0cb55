/*
 * Registers ProcessTemplateVariablesRestriction as the custom restriction for process template
 * variables in a space. Their checks therefore come from the shared variable set logic rather than
 * a conventional mapping.
 */
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class ProcessTemplateVariablesRestrictionDefinition : SpaceDocumentRestrictionDefinition<ProcessTemplateVariables, VariableSetIdentifier>
{
    protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<ProcessTemplateVariables, VariableSetIdentifier> restrictionBuilder)
    {
        return restrictionBuilder.AddCustomRestriction<ProcessTemplateVariablesRestriction>();
    }
}
