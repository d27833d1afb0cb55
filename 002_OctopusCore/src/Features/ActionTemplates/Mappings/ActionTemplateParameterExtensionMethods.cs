/*
 * Maps a stored action template parameter to its API resource. Id, help text, label and name are
 * copied as they are, display settings are copied into a new dictionary, and the default value is
 * converted through ToResource.
 */
using System.Linq;
using Octopus.Core.Model;
using Octopus.Core.Model.Projects;
using Octopus.Core.ShouldNeverHappen;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ActionTemplates.Mappings
{
    public static class ActionTemplateParameterExtensionMethods
    {
        public static ActionTemplateParameterResource? ToActionTemplateParameterResource(
            this ActionTemplateParameter source)
        {
            // A null source does not throw. It is reported through ThisShouldNeverHappen and the
            // method returns null, which is why the return type is nullable.
            if (source is null)
            {
                ThisShouldNeverHappen.Since("2022-01-01").But($"A mapper was passed a 'null' reference ({typeof(ActionTemplateParameterExtensionMethods)}) #FixOurNullability.");
                return null;
            }
            return new ActionTemplateParameterResource
            {
                Id = source.Id,
                DisplaySettings = source.DisplaySettings?.ToDictionary(d => d.Key, d => d.Value),
                // ReSharper disable once Octopus.NullabilityAnalysisMemberChecks
                DefaultValue = source.DefaultValue.ToResource(),
                HelpText = source.HelpText,
                Label = source.Label,
                Name = source.Name
            };
        }
    }
}
