using System;
using System.Collections.Generic;
using Octopus.Core.Model;
using Octopus.Core.Model.Projects;
using Octopus.Core.Validation;
using Octopus.Migrator.ImportProcess;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace Octopus.Migrator.DocumentImporters
{
    public class ActionTemplateImporter : ConventionBasedImporter<ActionTemplate, ActionTemplateValidator>
    {
        /// <summary>
        /// Remaps feed, template, subscription and team references in properties, fills blank
        /// parameter ids, and remaps the logo.
        /// </summary>
        protected override ActionTemplate Convert(ImportedDocument document, ImportContext context, string id, ActionTemplate existing)
        {
            var actionTemplate = base.Convert(document, context, id, existing);

            ReplaceTemplateReferences(actionTemplate, context);
            EnsureTemplateParameterIdsArePopulated(actionTemplate);

            actionTemplate.CommunityActionTemplateId = context.IdentityMap.RemapOptional(actionTemplate.CommunityActionTemplateId);
            if (actionTemplate.LogoAttachmentKey != null)
            {
                actionTemplate.LogoAttachmentKey = context.IdentityMap.Remap(actionTemplate.LogoAttachmentKey);
            }
            else
            {
                //No logo attachment but might be a stored custom logo, check and update as needed
                var storedLogoPath = "attachments/" + document.SourceId.ToLowerInvariant() + "/logo";
                actionTemplate.LogoAttachmentKey = context.IdentityMap.RemapOptional(storedLogoPath);
                if (actionTemplate.LogoAttachmentKey != null)
                {
                    // A logo found this way always gets image/jpeg.
                    actionTemplate.LogoAttachmentMimeType = "image/jpeg";
                }
            }

            return actionTemplate;
        }

        private static void EnsureTemplateParameterIdsArePopulated(ActionTemplate actionTemplate)
        {
            foreach (var parameter in actionTemplate.Parameters)
            {
                // New random ids, so a blank parameter gets a different id on each import.
                if (String.IsNullOrEmpty(parameter.Id)) parameter.Id = Guid.NewGuid().ToString();
            }
        }

        private static void ReplaceTemplateReferences(ActionTemplate action, ImportContext context)
        {
            ReplaceReference(action.Properties, SpecialVariables.Action.Package.FeedId, context);
            ReplaceReference(action.Properties, SpecialVariables.Action.Template.Id, context);
            ReplaceReference(action.Properties, SpecialVariables.Action.Azure.SubscriptionId, context);
            ReplaceReference(action.Properties, SpecialVariables.Action.Manual.ResponsibleTeamIds, context);
        }

        /// <summary>
        /// Handles comma-separated lists, dropping empty entries; values holding "#{" are left as
        /// written, others are remapped or kept.
        /// </summary>
        private static void ReplaceReference(PropertiesDictionary properties, string key, ImportContext context)
        {
            PropertyValue property;
            if (!properties.TryGetValue(key, out property)) return;

            var values = (property.Value ?? string.Empty).Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries);
            var results = new List<string>();
            foreach (var value in values)
            {
                results.Add(value.Contains("#{") ? value : context.IdentityMap.RemapOrCurrent(value));
            }
            // Keeps the sensitive flag of the original property.
            properties[key] = new PropertyValue(string.Join(",", results), property.IsSensitive);
        }
    }
}
