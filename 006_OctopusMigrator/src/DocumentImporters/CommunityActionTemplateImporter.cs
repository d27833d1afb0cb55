/*
 * Imports community action templates, converting each one and then remapping its logo attachment
 * key. When there is no key, a logo stored under the source id is looked up and, if mapped, set
 * with a JPEG MIME type.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Validation;
using Octopus.Migrator.ImportProcess;

namespace Octopus.Migrator.DocumentImporters
{
    public class CommunityActionTemplateImporter : ConventionBasedImporter<CommunityActionTemplate, CommunityActionTemplateValidator>
    {
        protected override CommunityActionTemplate Convert(ImportedDocument source, ImportContext context, string id, CommunityActionTemplate existing)
        {
            var actionTemplate = base.Convert(source, context, id, existing);
            if (actionTemplate.LogoAttachmentKey != null)
            {
                actionTemplate.LogoAttachmentKey = context.IdentityMap.Remap(actionTemplate.LogoAttachmentKey);
            }
            else
            {
                //No logo attachment but might be a stored custom logo, check and update as needed
                var storedLogoPath = "attachments/" + source.SourceId.ToLowerInvariant() + "/logo";
                // The { } pattern binds the remapped key only when RemapOptional returns non-null.
                // Otherwise the key stays null and no MIME type is set.
                actionTemplate.LogoAttachmentKey = context.IdentityMap.RemapOptional(storedLogoPath) is { } remappedLogoAttachmentKey ? new Octopus.Core.Model.LogoAttachmentKey(remappedLogoAttachmentKey) : null;
                if (actionTemplate.LogoAttachmentKey != null)
                {
                    actionTemplate.LogoAttachmentMimeType = new Octopus.Core.Model.LogoAttachmentMimeType("image/jpeg");
                }
            }
            return actionTemplate;
        }
    }
}
