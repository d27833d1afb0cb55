/*
 * Maps a process template parameter resource to its model. Each value's variable type is worked
 * out from the control type stored in the parameter's display settings.
 */
using Octopus.Core.Model.Variables;
using Octopus.Variables;
using System.Linq;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;

public static class ProcessTemplateParameterResourceExtensionMethods
{
    public static Core.Model.ProcessTemplates.ProcessTemplateParameter ToModel(this Core.Features.ProcessTemplates.MessageContracts.ProcessTemplateParameterResource resource, IControlTypeRegistry controlTypeRegistry)
    {
        // Every value gets the same variable type, because the type depends on the parameter
        // rather than the value. GetVariableType is evaluated again for each value.
        return new()
        {
            Name = resource.Name,
            Label = resource.Label,
            HelpText = resource.HelpText,
            IsOptional = resource.IsOptional,
            DisplaySettings = resource.DisplaySettings.ToDictionary(),
            Values = resource.Values.Select(v => new TemplateParameterValue(v.Value.ToModel(), resource.GetVariableType(controlTypeRegistry), v.Scope)).ToList()
        };
    }


    /// <summary>
    /// Returns the control type under the shared display settings key, or null when that key is
    /// absent.
    /// </summary>
    public static string? GetControlType(this Core.Features.ProcessTemplates.MessageContracts.ProcessTemplateParameterResource ptp) => ptp.DisplaySettings.TryGetValue(ControlTypeDisplayExtensionMethods.DisplaySettingsKey, out var controlType) ? controlType : null;

    /// <summary>
    /// With no control type recorded the parameter is treated as a String; otherwise the registry
    /// maps the control type to a variable type.
    /// </summary>
    public static VariableType GetVariableType(this Core.Features.ProcessTemplates.MessageContracts.ProcessTemplateParameterResource ptp, IControlTypeRegistry controlTypeRegistry)
    {
        var controlType = ptp.GetControlType();
        if (controlType == null)
            return VariableType.String;

        return controlTypeRegistry.GetVariableType(controlType);
    }
}
