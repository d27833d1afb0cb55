/*
 * Decides whether an action template that is not linked to the community library corresponds to
 * exactly one known community template. A candidate matches only when its name, its script body
 * property and its whole parameter list agree. Parameters are paired by name and then compared
 * field by field, with display settings compared key by key, and optional text treats null and
 * empty as equal.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model;
using Octopus.Core.Model.Projects;
using Octopus.Shared.Util;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.CommunityLibrarySynchronisation
{
    public class ActionTemplateMatcher
    {
        /// <summary>
        /// Candidates searched by Match, supplied once through the params constructor and never
        /// changed afterwards.
        /// </summary>
        private readonly CommunityActionTemplate[] communityTemplates;

        public ActionTemplateMatcher(params CommunityActionTemplate[] communityTemplates)
        {
            this.communityTemplates = communityTemplates;
        }

        public CommunityActionTemplate Match(ActionTemplate notLinkedTemplate)
        {
            // Returns null when no candidate matches, while SingleOrDefault throws
            // InvalidOperationException if two or more match. Names are compared ordinally and
            // case-sensitively.
            return communityTemplates.SingleOrDefault(ct => ct.Name == notLinkedTemplate.Name
                && ScriptBodyIsTheSame(ct.Properties, notLinkedTemplate.Properties) 
                && AllParametersAreTheSame(ct.Parameters, notLinkedTemplate.Parameters));
        }
        
        bool AllParametersAreTheSame(List<ActionTemplateParameter> parameters1, List<ActionTemplateParameter> parameters2)
        {
            // Two null or empty lists count as equal. Otherwise names must be unique within each
            // list, because ToDictionary throws on a repeated key.
            if (parameters1.IsNullOrEmpty() && parameters2.IsNullOrEmpty())
                return true;

            var dic1 = parameters1.ToDictionary(p => p.Name, p => p);
            var dic2 = parameters2.ToDictionary(p => p.Name, p => p);

            // Keys are sorted before comparing, so [b, a] and [a, b] pass, while [a] and [a, b]
            // fail here before any parameter is inspected.
            if (!AreTheSame(dic1.Keys, dic2.Keys))
                return false;

            foreach (var key in dic1.Keys)
            {
                if (!ParametersAreEqual(dic1[key], dic2[key]))
                    return false;
            }

            return true;
        }

        bool ParametersAreEqual(ActionTemplateParameter parameter1, ActionTemplateParameter parameter2)
        {
            // Help text and label treat null and empty as equal, but IsSensitive and VariableName
            // must match exactly.
            return parameter1.Name == parameter2.Name
                && NonMandatoryDefaultsAreTheSame(parameter1.DefaultValue, parameter2.DefaultValue)
                && NonMandatoryStringsAreTheSame(parameter1.HelpText, parameter2.HelpText)
                && NonMandatoryStringsAreTheSame(parameter1.Label, parameter2.Label)
                && parameter1.IsSensitive == parameter2.IsSensitive
                && parameter1.VariableName == parameter2.VariableName
                && DisplaySettingsAreTheSame(parameter1.DisplaySettings, parameter2.DisplaySettings);
        }

        bool NonMandatoryDefaultsAreTheSame(PropertyValue default1, PropertyValue default2)
        {
            if (default1 == null && default2 == null)
                return true;

            // Only the first value is null-checked here; when it is non-null, the result comes
            // from PropertyValue.Equals.
            return default1 != null && default1.Equals(default2);
        }

        bool DisplaySettingsAreTheSame(IDictionary<string, string> displaySettings1, IDictionary<string, string> displaySettings2)
        {
            if (displaySettings1.IsNullOrEmpty() && displaySettings2.IsNullOrEmpty())
                return true;

            // Uses the same sorted key check as for parameters, then compares each value with
            // ordinal string equality.
            if (!AreTheSame(displaySettings1.Keys, displaySettings2.Keys))
                return false;

            foreach (var key in displaySettings1.Keys)
            {
                if (displaySettings1[key] != displaySettings2[key])
                    return false;
            }

            return true;
        }
        
        private bool ScriptBodyIsTheSame(PropertiesDictionary properties1, PropertiesDictionary properties2)
        {
            var scriptBodyKey = SpecialVariables.Action.Script.ScriptBody;

            PropertyValue scriptBody1;
            // A template missing this property on either side never matches, so Match only pairs
            // templates that both carry a script body.
            if (!properties1.TryGetValue(scriptBodyKey, out scriptBody1))
                return false;

            PropertyValue scriptBody2;
            if (!properties2.TryGetValue(scriptBodyKey, out scriptBody2))
                return false;

            return scriptBody1 == scriptBody2;
        }

        private bool AreTheSame(IEnumerable<string> collection1, IEnumerable<string> collection2)
        {
            // Sorting both sides before SequenceEqual ignores order but still counts duplicates.
            return collection1.OrderBy(i => i).SequenceEqual(collection2.OrderBy(i => i));
        }

        private bool NonMandatoryStringsAreTheSame(string value1, string value2)
        {
            if (string.IsNullOrEmpty(value1) && string.IsNullOrEmpty(value2))
            {
                // one is an empty string and the other is null or empty string and the other is null or both are null
                return true;
            }

            // Once either value is non-empty, plain equality applies, so "x" against null gives
            // false.
            return value1 == value2;
        }
    }
}
