/*
 * Imports action template versions, matched between source and destination by name and version
 * rather than by id. Before conversion, the community and latest template ids in the raw JSON are
 * remapped. After conversion, the logo key is remapped. If there is no logo key, a logo attachment
 * stored under the source id is looked up and, when mapped, set with a JPEG MIME type.
 */
using Nevermore;
using Octopus.Core.Model.Projects;
using Octopus.Core.Validation;
using Octopus.Migrator.ImportProcess;
using Octopus.Variables;

namespace Octopus.Migrator.DocumentImporters
{
    public class ActionTemplateVersionImporter : ConventionBasedImporter<ActionTemplateVersion, ActionTemplateVersionValidator>
    {
        protected override ActionTemplateVersion Convert(ImportedDocument document, ImportContext context, string id, ActionTemplateVersion existing)
        {
            // The model sets these ids only when read, so the source's ids are remapped before it is read.
            document.Json["CommunityActionTemplateId"] = context.IdentityMap.RemapOptional(document.Json.Value<string>("CommunityActionTemplateId"));
            // Unlike the optional community id, the latest template id goes through Remap, not
            // RemapOptional.
            document.Json["LatestActionTemplateId"] = context.IdentityMap.Remap(document.Json.Value<string>("LatestActionTemplateId"));
            var actionTemplate = base.Convert(document, context, id, existing);

            if (actionTemplate.LogoAttachmentKey != null)
            {
                actionTemplate.ChangeLogo(context.IdentityMap.Remap(actionTemplate.LogoAttachmentKey), actionTemplate.LogoAttachmentMimeType);
            }
            else
            {
                //No logo attachment but might be a stored custom logo, check and update as needed
                var storedLogoPath = "attachments/" + document.SourceId.ToLowerInvariant() + "/logo";
                var remappedLogoAttachmentKey = context.IdentityMap.RemapOptional(storedLogoPath);
                if (remappedLogoAttachmentKey != null)
                {
                    actionTemplate.ChangeLogo(new Octopus.Core.Model.LogoAttachmentKey(remappedLogoAttachmentKey), new Octopus.Core.Model.LogoAttachmentMimeType("image/jpeg"));
                }
            }
            
            return actionTemplate;
        }

        public override KeyAndOwner GetKeyForSource(ImportedDocument source, ImportContext context)
        {
            // The source JSON is read as a model here only to get the name and version for the
            // key.
            var template = source.As<ActionTemplateVersion>();
            var key = MakeKey(template);
            
            return new KeyAndOwner
            {
                Key = key,
                OwnerId = null,
            };
        }

        public override string GetKeyForDestination(IRelationalTransaction transaction, ActionTemplateVersion destination)
        {
            return MakeKey(destination);
        }

        private string MakeKey(ActionTemplateVersion version)
        {
            // Both sides build the key the same way, upper-cased so that matching ignores case.
            // For example, name Deploy and version 2 give DEPLOY_2.
            return string.Format("{0}_{1}", version.Name, version.Version).ToUpperInvariant();
        }
    }
}
