/*
 * Attaches the access rule for runbook run variable sets, keyed by VariableSetIdentifier, as the
 * single custom restriction RunbookRunVariablesRestriction. That restriction adds no logic of its
 * own: it passes its owner provider and query executor to VariableSetRestriction and inherits all
 * its behaviour.
 */
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class RunbookRunVariablesRestrictionDefinition : SpaceDocumentRestrictionDefinition<RunbookRunVariables, VariableSetIdentifier>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<RunbookRunVariables, VariableSetIdentifier> restrictionBuilder) =>
            restrictionBuilder.AddCustomRestriction<RunbookRunVariablesRestriction>();
    }

    /// <summary>
    /// Marks VariableEdit and VariableView, scoped by projects, tenants and environments, as the
    /// permissions that apply to this restriction.
    /// </summary>
    [ApplicableSpacePermissions(
        Permission.VariableEdit,
        Permission.VariableView,
        PermissionScoping.Projects | PermissionScoping.Tenants | PermissionScoping.Environments
    )]
    public class RunbookRunVariablesRestriction : VariableSetRestriction<RunbookRunVariables>
    {
        public RunbookRunVariablesRestriction(VariableSetOwnerProvider ownerProvider, IOctopusQueryExecutor queryExecutor) : base(ownerProvider, queryExecutor)
        {
        }
    }
}
