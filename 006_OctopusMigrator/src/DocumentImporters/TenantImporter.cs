/*
 * Converts an imported tenant through the import context's identity map after the base conversion.
 * It remaps the logo attachment key, then the project-to-environment mappings, then the tenant
 * tags. When the tenant already exists, the existing project mappings that the source does not
 * know about are kept.
 */
using System.Linq;
using Octopus.Core.Model;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Validation;
using Octopus.Migrator.ImportProcess;
using Octopus.Shared.Util;

namespace Octopus.Migrator.DocumentImporters
{
    public class TenantImporter : ConventionBasedImporter<Tenant, TenantValidator>
    {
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
            // A key already on the document is remapped and keeps its existing mime type.
            if (destination.LogoAttachmentKey != null)
            {
                destination.ChangeLogo(context.IdentityMap.Remap(destination.LogoAttachmentKey), destination.LogoAttachmentMimeType);
                return;
            }

            // Otherwise the logo is looked up by a key built from the source id, e.g. "Tenants-1"
            // gives "attachments/tenants-1/logo". A logo is set only if the map knows that key,
            // and it is typed image/jpeg.
            var logoAttachmentKey = $"attachments/{source.SourceId.ToLowerInvariant()}/logo";
            var remappedLogoAttachmentKey = context.IdentityMap.RemapOptional(logoAttachmentKey);
            if (remappedLogoAttachmentKey != null)
            {
                destination.ChangeLogo(new LogoAttachmentKey(remappedLogoAttachmentKey), new LogoAttachmentMimeType("image/jpeg"));
            }
        }

        /// <summary>
        /// Both project ids and their environment ids are remapped; if two source projects remap to
        /// the same destination id, ToDictionary throws on the duplicate key.
        /// </summary>
        static void RemapProjectMappings(ImportContext context, Tenant destination, Tenant existing)
        {
            // The model's project ids are the keys of its project environments.
            var kvps = destination.GetProjectEnvironments().ToDictionary(kvp => context.IdentityMap.Remap(kvp.Key), kvp => context.IdentityMap.Remap(kvp.Value));

            if (existing != null) // in case of merge; don't lose any mappings that don't exist on the source
            {
                var existingProjectEnvironments = existing.GetProjectEnvironments();
                var projectEnvironmentsToAdd = existingProjectEnvironments.Keys
                    .Where(projectId => !context.IdentityMap.ExitsInSource(projectId.Value) && !kvps.ContainsKey(projectId));

                foreach (var projectId in projectEnvironmentsToAdd)
                    kvps.Add(projectId, existingProjectEnvironments[projectId]);
            }
            // The rebuilt map replaces the tenant's project environments in one call.
            destination.ChangeProjectEnvironments(kvps);
        }

        /// <summary>
        /// The tags are wrapped in a reference collection so the optional remap can apply to them
        /// before they are written back.
        /// </summary>
        static void RemapTags(ImportContext context, Tenant destination)
        {
            destination.ChangeTenantTags(context.IdentityMap.RemapOptional(new CalvaDor.MessageContracts.ReadOnlyReferenceCollection(destination.GetTenantTags())));
        }
    }
}
