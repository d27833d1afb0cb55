using System.Linq;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Validation;
using Octopus.Migrator.ImportProcess;
using Octopus.Shared.Util;

namespace Octopus.Migrator.DocumentImporters
{
    public class TenantImporter : ConventionBasedImporter<Tenant, TenantValidator>
    {
        /// <summary>
        /// Order matters: the logo, project mappings and tags are each remapped after the base
        /// conversion has copied the source values.
        /// </summary>
        protected override Tenant Convert(ImportedDocument source, ImportContext context, string id, Tenant existing)
        {
            var destination = base.Convert(source, context, id, existing);
            RemapLogo(source, context, destination);
            RemapProjectMappings(context, destination, existing);
            RemapTags(context, destination);

            return destination;
        }

        static void RemapLogo(ImportedDocument source, ImportContext context, Tenant destination)
        {
            // A key stored on the document only needs translating to the target identity.
            if (destination.LogoAttachmentKey != null)
            {
                destination.LogoAttachmentKey = context.IdentityMap.Remap(destination.LogoAttachmentKey);
                return;
            }

            // Without a stored key, a logo is looked up under the conventional attachment path
            // built from the lowercased source id.
            var logoAttachmentKey = $"attachments/{source.SourceId.ToLowerInvariant()}/logo";
            // RemapOptional yields null when no logo attachment was imported, so the tenant then
            // stays without a logo.
            destination.LogoAttachmentKey = context.IdentityMap.RemapOptional(logoAttachmentKey);
            if (destination.LogoAttachmentKey != null)
            {
                // The mime type is set only when a conventional logo was found; a key carried on
                // the document keeps its own type.
                destination.LogoAttachmentMimeType = "image/jpeg";
            }
        }

        static void RemapProjectMappings(ImportContext context, Tenant destination, Tenant existing)
        {
            context.IdentityMap.Remap(destination.ProjectIds);

            // The list is materialised before Clear, because the query reads the same dictionary
            // that is then emptied.
            var kvps = destination.ProjectEnvironments.Select(kvp =>
            {
                context.IdentityMap.Remap(kvp.Value);
                return new { ProjectId = context.IdentityMap.Remap(kvp.Key), Environments = kvp.Value };
            }).ToList();

            destination.ProjectEnvironments.Clear();
            foreach (var kvp in kvps)
                destination.ProjectEnvironments.Add(kvp.ProjectId, kvp.Environments);

            if (existing != null) // in case of merge; don't lose any mappings that don't exist on the source
            {
                // Only projects unknown to the source are kept from the target; projects present
                // in the source take the imported mapping.
                var projectIdsMissingInSource = existing.ProjectIds.Where(projectId => !context.IdentityMap.ExitsInSource(projectId));
                destination.ProjectIds.AddRange(projectIdsMissingInSource);

                var projectEnvironmentsToAdd = existing.ProjectEnvironments.Keys
                    .Where(projectId => !context.IdentityMap.ExitsInSource(projectId) && !destination.ProjectEnvironments.ContainsKey(projectId));

                foreach (var projectId in projectEnvironmentsToAdd)
                    destination.ProjectEnvironments.Add(projectId, existing.ProjectEnvironments[projectId]);
            }
        }

        static void RemapTags(ImportContext context, Tenant destination)
        {
            context.IdentityMap.RemapOptional(destination.TenantTags);
        }
    }
}
