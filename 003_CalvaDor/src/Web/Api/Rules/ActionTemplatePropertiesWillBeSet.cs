/*
 * Before an action template is stored, it rejects parameter lists whose names repeat, ignoring
 * case. It then replaces the model's properties with values merged from the resource and the
 * existing properties. Finally it rebuilds the parameters from the resource.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Client.Model;
using Octopus.Core.Model;
using Octopus.Core.Model.Projects;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Api.Rules
{
    public class ActionTemplatePropertiesWillBeSet : PersistenceRule<ActionTemplate, ActionTemplateResource>
    {
        public override string Description
        {
            get { return ""; }
        }

        protected override void AfterMapBeforeStore(ActionTemplate model, ActionTemplateResource resource, ISpecialRuleContext context)
        {
            // For example, names "Url" and "url" give one distinct name against a count of two, so
            // the request is vetoed and nothing on the model changes.
            if (resource.Parameters.Select(p => p.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != resource.Parameters.Count())
            {
                context.VetoResponse = ErrorResponse.BadRequest("Parameter names must be distinct.");
                return;
            }

            var existingProperties = model.Properties;
            // ToArray runs the merge before the next line clears the list, because
            // existingProperties is the same collection as model.Properties.
            var changes = PropertyValueMapping.WriteProperties(resource.Properties, resource.SensitiveProperties, existingProperties).ToArray();
            model.Properties.Clear();
            model.Properties.AddRange(changes);

            model.Parameters.Clear();
            // Null DisplaySettings become an empty dictionary; keys that differ only by case make
            // the case-insensitive copy throw ArgumentException.
            model.Parameters.AddRange(resource.Parameters.Select(p => new ActionTemplateParameter(p.Name) { Label = p.Label, HelpText = p.HelpText, DefaultValue = p.DefaultValue, DisplaySettings = new Dictionary<string, string>(p.DisplaySettings ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase)}));
        }
    }
}
