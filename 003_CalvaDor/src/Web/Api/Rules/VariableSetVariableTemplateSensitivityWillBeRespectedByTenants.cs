/*
 * Before a library variable set is stored, the rule loads the stored copy and gives its templates
 * and the newly mapped templates to TenantVariableSensitivityConverter. The converter adjusts
 * tenant variables whose template sensitivity changed.
 */
using Nevermore;
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;
using CalvaDor.Web.Api.Components;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class VariableSetVariableTemplateSensitivityWillBeRespectedByTenants : PersistenceRule<LibraryVariableSet, LibraryVariableSetResource>
    {
        public IRelationalTransaction Transaction { get; set; }

        public override string Description => "Update tenant variables when variable template sensitivity settings are changed";

        protected override void AfterMapBeforeStore(LibraryVariableSet libraryVariableSet, LibraryVariableSetResource resource, ISpecialRuleContext context)
        {
            // This runs before the store, so loading by Id still returns the previous templates;
            // the mapped model already holds the new ones.
            var libraryVariableSetBeforeUpdate = Transaction.Load<LibraryVariableSet>(libraryVariableSet.Id);
            var tenantVariableChanger = new TenantVariableSensitivityConverter(Transaction);
            tenantVariableChanger.EnsureVariablesHaveTheCorrectSensitivity(libraryVariableSetBeforeUpdate.Templates, libraryVariableSet.Templates);
        }
    }
}
