/*
 * Finds, among the community templates given at construction, the one whose name, script body and
 * parameters all equal those of a local template. Match runs every comparison for each candidate.
 * It returns null when none matches, and SingleOrDefault throws if more than one does. Parameters
 * are paired by name through dictionaries and then compared field by field. Help text and labels
 * treat null and empty as equal, and display settings compare their key sets and then their
 * values.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Projects;
using Octopus.CoreUtilities.Extensions;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.SynchronizeCommunityActionTemplates;

public class ActionTemplateMatcher
{
    private readonly CommunityActionTemplate[] communityTemplates;

    public ActionTemplateMatcher(params CommunityActionTemplate[] communityTemplates)
    {
        this.communityTemplates = communityTemplates;
    }

    public CommunityActionTemplate? Match(ActionTemplate notLinkedTemplate)
    {
        // The && chain short-circuits, so the parameter comparison runs only for candidates whose
        // name and script body already agree.
        return communityTemplates.SingleOrDefault(ct => ct.Name == notLinkedTemplate.Name
                                                        && ScriptBodyIsTheSame(ct.Properties, notLinkedTemplate.Properties)
                                                        && AllParametersAreTheSame(ct.Parameters, notLinkedTemplate.Parameters)
        );
    }

    private bool AllParametersAreTheSame(IReadOnlyList<ActionTemplateParameter> parameters1, IReadOnlyList<ActionTemplateParameter> parameters2)
    {
        // Both lists null or empty count as equal. Otherwise each list is keyed by Name, and
        // ToDictionary throws if one list repeats a name.
        if (parameters1.IsNullOrEmpty() && parameters2.IsNullOrEmpty())
        {
            return true;
        }

        var parametersDictionary1 = parameters1.ToDictionary(p => p.Name, p => p);
        var parametersDictionary2 = parameters2.ToDictionary(p => p.Name, p => p);

        // Once the key sets match in any order, every key of the first dictionary exists in the
        // second, so the indexer in the loop below cannot miss.
        if (!AreTheSame(parametersDictionary1.Keys, parametersDictionary2.Keys))
        {
            return false;
        }

        foreach (var key in parametersDictionary1.Keys)
        {
            if (!ParametersAreEqual(parametersDictionary1[key], parametersDictionary2[key]))
            {
                return false;
            }
        }

        return true;
    }

    private bool ParametersAreEqual(ActionTemplateParameter parameter1, ActionTemplateParameter parameter2)
    {
        return parameter1.Name == parameter2.Name
               && NonMandatoryDefaultsAreTheSame(parameter1.DefaultValue, parameter2.DefaultValue)
               && NonMandatoryStringsAreTheSame(parameter1.HelpText, parameter2.HelpText)
               && NonMandatoryStringsAreTheSame(parameter1.Label, parameter2.Label)
               && parameter1.IsSensitive() == parameter2.IsSensitive()
               && parameter1.VariableName == parameter2.VariableName
               && DisplaySettingsAreTheSame(parameter1.DisplaySettings, parameter2.DisplaySettings);
    }

    /// <summary>
    /// Two null defaults count as equal. A null first default against a non-null second gives
    /// false, and any other pair is decided by PropertyValue.Equals.
    /// </summary>
    private bool NonMandatoryDefaultsAreTheSame(Octopus.Variables.PropertyValue default1, Octopus.Variables.PropertyValue default2)
    {
        if (default1 == null && default2 == null)
        {
            return true;
        }

        return default1 != null && default1.Equals(default2);
    }

    /// <summary>
    /// Same pattern as the parameter check: empty or null on both sides matches, then the key sets
    /// must agree, then each value must be equal by string ==.
    /// </summary>
    private bool DisplaySettingsAreTheSame(IDictionary<string, string> displaySettings1, IDictionary<string, string> displaySettings2)
    {
        if (displaySettings1.IsNullOrEmpty() && displaySettings2.IsNullOrEmpty())
        {
            return true;
        }

        if (!AreTheSame(displaySettings1.Keys, displaySettings2.Keys))
        {
            return false;
        }

        foreach (var key in displaySettings1.Keys)
        {
            if (displaySettings1[key] != displaySettings2![key])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// If either side lacks a script body, the result is false, even when both lack one, so such
    /// templates never match.
    /// </summary>
    private bool ScriptBodyIsTheSame(Octopus.Variables.PropertiesDictionary properties1, Octopus.Variables.PropertiesDictionary properties2)
    {
        var key = SpecialVariables.Action.Script.ScriptBody;

        if (!properties1.TryGetValue(key, out var properties1Value))
        {
            return false;
        }

        if (!properties2.TryGetValue(key, out var properties2Value))
        {
            return false;
        }

        return properties1Value == properties2Value;
    }

    private bool AreTheSame(IEnumerable<string> collection1, IEnumerable<string> collection2)
    {
        // Sorting both sides makes the comparison order-insensitive: keys "b","a" and "a","b" both
        // become "a","b" and count as equal.
        return collection1.OrderBy(i => i).SequenceEqual(collection2.OrderBy(i => i));
    }

    private bool NonMandatoryStringsAreTheSame(string? value1, string? value2)
    {
        // Null and "" are treated alike, so null against "" gives true, while null against "x"
        // falls through to == and gives false.
        if (string.IsNullOrEmpty(value1) && string.IsNullOrEmpty(value2))
        {
            return true;
        }

        return value1 == value2;
    }
}
