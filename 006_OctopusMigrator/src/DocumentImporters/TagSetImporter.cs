/*
 * Imports tag sets. Each tag is renamed so its id is a canonical name built from the tag set's id
 * and the tag's own name, and each tag is recorded in the identity map under its old id.
 */
using Octopus.Core.Model;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Validation;
using Octopus.Migrator.ImportProcess;

namespace Octopus.Migrator.DocumentImporters
{
    public class TagSetImporter : ConventionBasedImporter<TagSet, TagSetValidator>
    {
        protected override TagSet Convert(ImportedDocument source, ImportContext context, string id, TagSet existing)
        {
            var converted = base.Convert(source, context, id, existing);

            // Update the canoncial names for the tags
            RemapTags(converted, context);

            return converted;
        }

        private static void RemapTags(TagSet destination, ImportContext context)
        {
            foreach (var tag in destination.Tags)
            {
                var sourceId = tag.Id;
                // The tag name is parsed from the old formatted id and then recombined with the
                // converted tag set's Id.
                var canonicalName = CanonicalTagName.FromParts(destination.Id, CanonicalTagName.FromFormattedName(sourceId).TagName);
                IdExtensionMethods.WithId(tag, canonicalName.FormattedName);

                // Registering the source id lets later references to the old tag id remap to the
                // renamed tag.
                context.IdentityMap.AddDestinationDocument(sourceId, tag);
            }
        }
    }
}
