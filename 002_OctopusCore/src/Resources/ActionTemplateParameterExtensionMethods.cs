/*
 * Reads the control type a template parameter stores in its DisplaySettings dictionary and tests
 * it against known control types. IsCertificate and IsSensitive both delegate to IsControlType,
 * which compares the string from GetControlType with the Value of the given ControlType.
 */
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Actions.Templates;

namespace Octopus.Core.Resources
{
    public static class ActionTemplateParameterExtensionMethods
    {
        public static bool IsCertificate(this ActionTemplateParameterResource resource)
        {
            return IsControlType(resource, ControlType.Certificate);
        }

        public static bool IsSensitive(this ActionTemplateParameterResource resource)
        {
            return IsControlType(resource, ControlType.Sensitive);
        }

        /// <summary>
        /// Private but declared as an extension, so callers outside this class reach it only
        /// through IsCertificate and IsSensitive.
        /// </summary>
        private static bool IsControlType(this ActionTemplateParameterResource resource, ControlType controlType)
        {
            return resource.GetControlType() == controlType.Value;
        }

        public static string GetControlType(this ActionTemplateParameterResource resource)
        {
            // Null DisplaySettings report no control type.
            // ContainsKey keeps the indexer below from throwing on a missing key.
            if (resource.DisplaySettings == null || !resource.DisplaySettings.ContainsKey(ControlTypeDisplayExtensionMethods.DisplaySettingsKey))
            {
                return null;
            }

            // The stored string is returned as is, with no trimming or case change, so
            // IsControlType compares exactly what was saved.
            return resource.DisplaySettings[ControlTypeDisplayExtensionMethods.DisplaySettingsKey];
        }
    }
}
