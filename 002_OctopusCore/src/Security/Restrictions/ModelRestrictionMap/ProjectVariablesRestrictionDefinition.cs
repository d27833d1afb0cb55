/*
 * Registers ProjectVariables, keyed by VariableSetIdentifier, as a space-level document. It
 * delegates all access decisions to ProjectVariablesRestriction through AddCustomRestriction.
 * Change the checks there, not here, because this definition holds no rule of its own.
 */
using Octopus.Core.Features.Variables;
using Octopus.Core.Model.Variables;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;
using Serilog;

#nullable enable

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class ProjectVariablesRestrictionDefinition: SpaceDocumentRestrictionDefinition<ProjectVariables, VariableSetIdentifier>
    {
        public ProjectVariablesRestrictionDefinition()
        {
        }

        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<ProjectVariables, VariableSetIdentifier> restrictionBuilder)
        {
            return restrictionBuilder.AddCustomRestriction<ProjectVariablesRestriction>();
        }
    }
}
