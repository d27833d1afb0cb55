/*
 * Converts action template parameter resources into model parameters, either one at a time or as a
 * merged list. In the merged list each incoming parameter is paired with the existing parameter of
 * the same Id, so the prior default value can feed the conversion.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ActionTemplates
{
    public class ActionTemplateParameterHelper
    {
        public static List<ActionTemplateParameter> MapAndMergeParameters(IEnumerable<ActionTemplateParameter> existingParameters, IEnumerable<ActionTemplateParameterResource> newParameters)
        {
            // Materialised once because the lookup below scans it for every incoming parameter.
            var original = existingParameters as IList<ActionTemplateParameter> ?? existingParameters.ToList();
            var merged = new List<ActionTemplateParameter>();
            // The result follows the incoming parameters in order; existing parameters with no
            // incoming match are dropped, and an incoming one with an unknown or empty Id gets a
            // null target.
            foreach (var newParameter in newParameters)
            {
                var mapped = original.FirstOrDefault(orig => orig.Id == newParameter.Id);
                merged.Add(ResourceToModel(newParameter, mapped));
            }

            return merged;
        }

        public static ActionTemplateParameter ResourceToModel(ActionTemplateParameterResource source)
        {
            return ResourceToModel(source, null);
        }

        public static ActionTemplateParameter ResourceToModel(ActionTemplateParameterResource source, ActionTemplateParameter? target)
        {
            // An empty Id gets a fresh Guid; null Name or Label becomes empty after trimming;
            // DisplaySettings is copied into a new dictionary.
            return new ActionTemplateParameter
            {
                Id = !string.IsNullOrEmpty(source.Id)
                    ? source.Id
                    : Guid.NewGuid().ToString(),
                Name = source.Name?.Trim() ?? string.Empty,
                Label = source.Label?.Trim() ?? string.Empty,
                HelpText = source.HelpText,
                DisplaySettings = source.DisplaySettings.ToDictionary(x => x.Key, x => x.Value),
                DefaultValue = PropertyValueMapping.ToModel(target?.DefaultValue, source.DefaultValue)
            };
        }
    }
}
