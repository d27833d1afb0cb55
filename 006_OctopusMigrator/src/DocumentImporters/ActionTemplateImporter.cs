/*
 * Imports action templates, patching the raw JSON before conversion and the converted template
 * after it. The community template id is remapped in the JSON first. After conversion, properties
 * holding feed, template, subscription and team ids are remapped value by value, and blank
 * parameter ids get fresh GUIDs. The logo key is then remapped, or recovered from a logo
 * attachment stored under the source id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
        protected override ActionTemplate Convert(ImportedDocument document, ImportContext context, string id, ActionTemplate existing)
        {
            // The model sets the community template id only when read, so the source's id is remapped before it is read.
            document.Json["CommunityActionTemplateId"] = context.IdentityMap.RemapOptional(document.Json.Value<string>("CommunityActionTemplateId"));
            var actionTemplate = base.Convert(document, context, id, existing);

            ReplaceTemplateReferences(actionTemplate, context);
            EnsureTemplateParameterIdsArePopulated(actionTemplate);

            if (actionTemplate.LogoAttachmentKey != null)
            {
                actionTemplate.ChangeLogo(context.IdentityMap.Remap(actionTemplate.LogoAttachmentKey), actionTemplate.LogoAttachmentMimeType);
            }
            else
            {
                //No logo attachment but might be a stored custom logo, check and update as needed
                var storedLogoPath = "attachments/" + document.SourceId.ToLowerInvariant() + "/logo";
                // A null result means the path has no mapping, and the template is left without a
                // logo. For example, source id ActionTemplates-1 looks up
                // attachments/actiontemplates-1/logo.
                var remappedLogoAttachmentKey = context.IdentityMap.RemapOptional(storedLogoPath);
                if (remappedLogoAttachmentKey != null)
                {
                    actionTemplate.ChangeLogo(new LogoAttachmentKey(remappedLogoAttachmentKey), new LogoAttachmentMimeType("image/jpeg"));
                }
            }

            return actionTemplate;
        }

        private static void EnsureTemplateParameterIdsArePopulated(ActionTemplate actionTemplate)
        {
            // A parameter with a null or empty Id is replaced by a duplicate carrying a new GUID.
            // Other parameters are kept as they are, in their original order.
            actionTemplate.ChangeParameters(actionTemplate.Parameters.Select(parameter => String.IsNullOrEmpty(parameter.Id) ? parameter.Duplicate(Guid.NewGuid().ToString()) : parameter).ToList());
        }

        private static void ReplaceTemplateReferences(ActionTemplate action, ImportContext context)
        {
            // Only these four property keys are rewritten, and ReplaceReference skips any of them
            // that the template does not have.
            ReplaceReference(action.Properties, SpecialVariables.Action.Package.FeedId, context);
            ReplaceReference(action.Properties, SpecialVariables.Action.Template.Id, context);
            ReplaceReference(action.Properties, SpecialVariables.Action.Azure.SubscriptionId, context);
            ReplaceReference(action.Properties, SpecialVariables.Action.Manual.ResponsibleTeamIds, context);
        }

        private static void ReplaceReference(PropertiesDictionary properties, string key, ImportContext context)
        {
            PropertyValue property;
            if (!properties.TryGetValue(key, out property)) return;

            // A property value may hold several comma-separated ids, and empty entries are
            // dropped. So "A,,B" yields two values, while a null value yields none and is stored
            // back as an empty string.
            var values = (property.Value ?? string.Empty).Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries);
            var results = new List<string>();
            foreach (var value in values)
            {
                // A value containing #{ is copied unchanged instead of being passed through
                // RemapOrCurrent.
                results.Add(value.Contains("#{") ? value : context.IdentityMap.RemapOrCurrent(value));
            }
            // The rebuilt comma-joined value keeps the original property's sensitivity flag.
            properties[key] = new PropertyValue(string.Join(",", results), property.IsSensitive);
        }
    }
}
