/*
 * Imports tenant variables, matching source to destination by a composite key of tenant,
 * environment and variable template ids rather than by document id. The source key uses ids
 * remapped into the destination, while the destination key uses the stored ids. The two therefore
 * agree when a source variable corresponds to an existing destination one. Convert then remaps the
 * owner, the tenant and the optional environment. It throws a ControlledFailureException when a
 * required id is absent before or after remapping.
 */
using Nevermore;
using Octopus.Core.Model.Variables;
using Octopus.Core.Validation;
using Octopus.Migrator.ImportProcess;
using Octopus.Shared;

namespace Octopus.Migrator.DocumentImporters
{
    public class TenantVariableImporter : ConventionBasedImporter<TenantVariable, TenantVariableValidator>
    {
        public override KeyAndOwner GetKeyForSource(ImportedDocument source, ImportContext context)
        {
            var model = source.As<TenantVariable>();
            // Example: tenant Tenants-1 mapped to Tenants-7, environment Environments-2 mapped to
            // Environments-4 and template T-3 give "tenantvariable-Tenants-7_Environments-4_T-3";
            // the template id is used as is, not remapped.
            var key = MakeKey(context.IdentityMap.Remap(model.TenantId), context.IdentityMap.Remap(model.EnvironmentId), model.VariableTemplateId);
            return new KeyAndOwner()
            {
                Key = key,
                OwnerId = null
            };
        }
        
        public override string GetKeyForDestination(IRelationalTransaction transaction, TenantVariable destination)
        {
            return MakeKey(destination.TenantId, destination.EnvironmentId, destination.VariableTemplateId);
        }

        string MakeKey(string tenantId, string environmentId, string variableTemplateId)
        {
            return $"tenantvariable-{tenantId}_{environmentId}_{variableTemplateId}";
        }
        
        protected override TenantVariable Convert(ImportedDocument source, ImportContext context, string id, TenantVariable existing)
        {
            var destination = base.Convert(source, context, id, existing); 
            
            // Owner and tenant are each checked twice: once for a value missing in the source, and
            // once for a remap that yields no destination id.
            if (destination.OwnerId == null)
                throw new ControlledFailureException("Missing SOURCE owner for " + source.SourceId);
            
            destination.OwnerId = context.IdentityMap.Remap(destination.OwnerId);
            if (destination.OwnerId == null)
                throw new ControlledFailureException("Missing DESTINATION owner for " + source.SourceId);
            
            if (destination.TenantId == null)
                throw new ControlledFailureException("Missing SOURCE tenant for " + source.SourceId);
                                        
            destination.TenantId = context.IdentityMap.Remap(destination.TenantId);
            if (destination.TenantId == null)
                throw new ControlledFailureException("Missing DESTINATION tenant for " + source.SourceId);

            // Environment is optional; only an environment id that is present must remap to
            // something.
            if (destination.EnvironmentId != null)
            {
                destination.EnvironmentId = context.IdentityMap.Remap(destination.EnvironmentId);
                if (destination.EnvironmentId == null)
                    throw new ControlledFailureException("Missing DESTINATION environment for " + source.SourceId);
            }

            return destination;
        }
    }
}
