/*
 * Runs the package-property polyfill on action templates before the resource is mapped onto the
 * model, so the package properties and the packages collection are reconciled in both directions.
 */
using Octopus.Core;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Api.Rules
{
    public class PackagePropertiesWillBePolyfilledRule : PersistenceRule<ActionTemplate, ActionTemplateResource>
    {
        public IOctopusRelationalTransaction Transaction { get; set; }
        public ISpacePartition SpacePartition { get; set; }
        public override string Description => "For backward-compatibility, polyfills package properties to/from packages collection";

        protected override void BeforeMap(ActionTemplate model, ActionTemplateResource resource, ISpecialRuleContext context)
        {
            // This runs in BeforeMap, so the mapping step already sees the polyfilled values; it
            // uses the injected transaction, which must be set before the hook runs.
            DeploymentActionPackageBackwardsCompatibility.PolyfillPackages(Transaction, resource, model);
        }
    }
}
