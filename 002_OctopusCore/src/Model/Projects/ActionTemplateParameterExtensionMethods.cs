/*
 * Reads an action template parameter's control type from its display settings. The control and
 * variable type registries map that control type to a variable type and then a document type,
 * which the sensitive, certificate and account checks use.
 */
using System;
using Octopus.Core.Model.Variables;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Actions.Templates;
using CalvaDor.MessageContracts.Features.CustomFields;
using Octopus.Variables;

namespace Octopus.Core.Model.Projects
{
    public static class ActionTemplateParameterExtensionMethods
    {
        public static bool IsSensitive(this ActionTemplateParameter atp)
        {
            return atp.IsControlType(ControlType.Sensitive);
        }

        public static bool IsCertificate(this ActionTemplateParameter atp)
        {
            return atp.IsControlType(ControlType.Certificate);
        }

        /// <summary>
        /// Account detection goes from control type to variable type to document type; a parameter
        /// with no control type becomes String and is judged by what the registry returns for
        /// String.
        /// </summary>
        public static bool IsAccount(this ActionTemplateParameter atp, IControlTypeRegistry controlTypeRegistry, IVariableTypeRegistry variableTypeRegistry)
        {
            return variableTypeRegistry.GetDocumentType(atp.GetVariableType(controlTypeRegistry)) == DocumentType.Account;
        }

        public static VariableType GetVariableType(this ActionTemplateParameter atp, IControlTypeRegistry controlTypeRegistry)
        {
            var controlType = atp.GetControlType();
            // A parameter with no display settings, or with no control type entry in them, is
            // treated as a plain string variable.
            if (controlType == null)
            {
                return VariableType.String;
            }

            return controlTypeRegistry.GetVariableType(controlType);
        }

        public static string? GetControlType(this ActionTemplateParameter atp)
        {
            if (atp.DisplaySettings == null || !atp.DisplaySettings.ContainsKey(ControlTypeDisplayExtensionMethods.DisplaySettingsKey))
                return null;

            return atp.DisplaySettings[ControlTypeDisplayExtensionMethods.DisplaySettingsKey];
        }

        /// <summary>
        /// Compares the raw setting with the control type's value, so a parameter with no setting
        /// never matches.
        /// </summary>
        static bool IsControlType(this ActionTemplateParameter atp, ControlType controlType)
        {
            return atp.GetControlType() == controlType.Value;
        }
    }
}
