/*
 * Classifies template parameters by the control type string stored in their DisplaySettings. Most
 * checks compare that string with a ControlType value. Account detection instead maps the control
 * type to a variable type and then to a document type through the registries passed in.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Actions.Templates;
using Octopus.Variables;

namespace Octopus.Core.Model
{
    public static class ITemplateParameterExtensionMethods
    {
        public static bool IsSensitive(this ITemplateParameter parameter)
        {
            return parameter.IsControlType(ControlType.Sensitive);
        }

        public static bool IsCertificate(this ITemplateParameter parameter)
        {
            return parameter.IsControlType(ControlType.Certificate);
        }

        /// <summary>
        /// Goes control type → variable type → document type. A parameter with no control type
        /// becomes VariableType.String, and IsAccount then depends on what the variable registry
        /// maps String to.
        /// </summary>
        public static bool IsAccount(this ITemplateParameter parameter, IControlTypeRegistry controlTypeRegistry,
            IVariableTypeRegistry variableTypeRegistry)
        {
            var documentType = variableTypeRegistry.GetDocumentType(parameter.GetVariableType(controlTypeRegistry));
            return documentType == DocumentType.Account;
        }

        public static bool IsWorkerPool(this ITemplateParameter parameter)
        {
            return parameter.IsControlType(ControlType.WorkerPool);
        }

        public static bool IsTenantTags(this ITemplateParameter parameter)
        {
            return parameter.IsControlType(ControlType.TenantTags);
        }

        public static bool IsPackage(this ITemplateParameter parameter)
        {
            return parameter.IsControlType(ControlType.Package);
        }

        /// <summary>
        /// A missing control type defaults to VariableType.String without consulting the registry;
        /// any other name is resolved only by controlTypeRegistry.
        /// </summary>
        public static VariableType GetVariableType(this ITemplateParameter parameter,
            IControlTypeRegistry controlTypeRegistry)
        {
            var controlTypeName = parameter.GetControlType();
            if (controlTypeName == null)
            {
                return VariableType.String;
            }

            return controlTypeRegistry.GetVariableType(controlTypeName);
        }

        /// <summary>
        /// Returns null when DisplaySettings is null or lacks the control-type key, so callers
        /// never see a KeyNotFoundException.
        /// </summary>
        public static string GetControlType(this ITemplateParameter parameter)
        {
            if (parameter.DisplaySettings == null || !parameter.DisplaySettings.ContainsKey(ControlTypeDisplayExtensionMethods.DisplaySettingsKey))
            {
                return null;
            }

            return parameter.DisplaySettings[ControlTypeDisplayExtensionMethods.DisplaySettingsKey];
        }

        /// <summary>
        /// A parameter with no control type yields null here, so it matches no ControlType whose
        /// Value is non-null.
        /// </summary>
        public static bool IsControlType(this ITemplateParameter parameter, ControlType controlType)
        {
            return parameter.GetControlType() == controlType.Value;
        }
    }
}
