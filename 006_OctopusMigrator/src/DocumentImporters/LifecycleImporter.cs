/*
 * Imports lifecycles and, after the base conversion, remaps the automatic and optional deployment
 * target ids of each phase through the identity map.
 */
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Validation;
using Octopus.Migrator.ImportProcess;

namespace Octopus.Migrator.DocumentImporters
{
    public class LifecycleImporter : ConventionBasedImporter<Lifecycle, LifecycleValidator>
    {
        protected override Lifecycle Convert(ImportedDocument source, ImportContext context, string id, Lifecycle existing)
        {
            var lifecycle = base.Convert(source, context, id, existing);
            // Phases are edited in place on the converted lifecycle.
            foreach (var lc in lifecycle.Phases)
            {
                context.IdentityMap.Remap(lc.AutomaticDeploymentTargets);
                context.IdentityMap.Remap(lc.OptionalDeploymentTargets);
            }
            return lifecycle;
        }
    }
}
