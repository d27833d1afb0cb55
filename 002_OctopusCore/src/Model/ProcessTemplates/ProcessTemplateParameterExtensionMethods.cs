/*
 * Extension helpers for process template parameters. One converts a parameter into its resource
 * form. The others classify the parameter by the control type string that GetControlType returns,
 * comparing it against known control type values.
 */
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using CalvaDor.Extensibility.Sashimi.Aws.Common.ControlTypes;
using CalvaDor.Extensibility.Sashimi.Azure.Common.ControlTypes;
using CalvaDor.Extensibility.Sashimi.GoogleCloud.Accounts.ControlTypes;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Actions.Templates;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Model.ProcessTemplates;

public static class ProcessTemplateParameterExtensionMethods
{
    public static ProcessTemplateParameterResource ToProcessTemplateParameterResource(this ProcessTemplateParameter parameter)
    {
        // Rebuilds the values list so that each value becomes a resource carrying the inner value,
        // its sensitivity flag and its scope. The other fields are passed through as they are.
        return new ProcessTemplateParameterResource(
            parameter.Name,
            parameter.Label,
            parameter.HelpText,
            parameter.IsOptional,
            parameter.DisplaySettings,
            parameter.Values.Select(v => new TemplateParameterValueResource(new PropertyValueResource(v.Value.Value, v.Value.IsSensitive), v.Scope)).ToList()
        );
    }

    public static bool IsAccountType(this ProcessTemplateParameter parameter)
    {
        var parameterType = parameter.GetControlType();
        // True for any one of five account control types: username/password, generic OIDC, Azure,
        // Google Cloud and AWS.
        return (parameterType == ControlType.UsernamePasswordAccount.Value  ||
                parameterType == ControlType.GenericOidcAccount.Value       ||
                parameterType == AzureControlType.AzureAccount.Value        ||
                parameterType == GoogleCloudControlType.GoogleCloudAccount.Value ||
                parameterType == AmazonWebServicesControlType.AmazonWebServicesAccount.Value);
    }
    
    public static bool SupportsDefaultValue(this ProcessTemplateParameter parameter)
    {
        var parameterType = parameter.GetControlType();
        // Plain text, multi-line text, select, checkbox and sensitive controls accept a default,
        // and so does every account type through IsAccountType.
        return (parameterType == ControlType.SingleLineText.Value ||
                parameterType == ControlType.MultiLineText.Value ||
                parameterType == ControlType.Select.Value ||
                parameterType == ControlType.Checkbox.Value ||
                parameterType == ControlType.Sensitive.Value||
                parameter.IsAccountType());
    }
}
