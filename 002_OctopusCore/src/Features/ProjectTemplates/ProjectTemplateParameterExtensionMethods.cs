/*
 * Converts between project template parameter models and their API resources. The
 * model-to-resource direction just calls the resource constructor. The resource-to-model direction
 * copies the fields and turns each value into a non-sensitive TemplateParameterValue. That value's
 * variable type comes from the parameter's control-type display setting, looked up in the supplied
 * registry.
 */
using System.Linq;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources.ProjectTemplates;

namespace Octopus.Core.Features.ProjectTemplates
{
    public static class ProjectTemplateParameterExtensionMethods
    {
        public static ProjectTemplateParameterResource ToProjectTemplateParameterResource(this ProjectTemplateParameter parameter)
        {
            return new ProjectTemplateParameterResource(parameter);
        }
    }

    public static class ProjectTemplateParameterResourceExtensionMethods
    {
        /// <summary>
        /// The variable type is computed from the parameter, not from each value, so all values of
        /// one parameter share it, and every value is marked not sensitive.
        /// </summary>
        public static ProjectTemplateParameter ToProjectTemplateParameter(this ProjectTemplateParameterResource resource, IControlTypeRegistry controlTypeRegistry)
        {
            return new ProjectTemplateParameter
            {
                Name = resource.Name,
                Label = resource.Label,
                HelpText = resource.HelpText,
                DisplaySettings = resource.DisplaySettings.ToDictionary(),
                Values = resource.Values.Select(v =>
                    new TemplateParameterValue(
                        new Octopus.Variables.PropertyValue(v.Value, isSensitive: false),
                        resource.GetVariableType(controlTypeRegistry),
                        v.Scope)).ToList()
            };
        }

        /// <summary>
        /// Returns null when DisplaySettings has no entry under the control-type key.
        /// </summary>
        public static string? GetControlType(this ProjectTemplateParameterResource ptp)
        {
            return ptp.DisplaySettings.TryGetValue(ControlTypeDisplayExtensionMethods.DisplaySettingsKey, out var controlType) ? controlType : null;
        }

        /// <summary>
        /// For example, a parameter with no control-type entry gets String, while one that has an
        /// entry gets whatever the registry returns for that control type.
        /// </summary>
        public static Octopus.Variables.VariableType GetVariableType(this ProjectTemplateParameterResource ptp, IControlTypeRegistry controlTypeRegistry)
        {
            var controlType = ptp.GetControlType();
            return controlType is null ? Octopus.Variables.VariableType.String : controlTypeRegistry.GetVariableType(controlType);
        }
    }
}
