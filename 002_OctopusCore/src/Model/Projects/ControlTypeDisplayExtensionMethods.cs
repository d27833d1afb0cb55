/*
 * Builds the display settings dictionary for a control type, holding one entry that maps
 * "Octopus.ControlType" to the control type's value.
 */
using System.Collections.Generic;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Actions.Templates;

namespace Octopus.Core.Model.Projects
{
    public static class ControlTypeDisplayExtensionMethods
    {
        /// <summary>
        /// Shared key under which the control type is stored in display settings.
        /// </summary>
        public static readonly string DisplaySettingsKey = "Octopus.ControlType";
        
        public static Dictionary<string, string> CreateDisplaySettings(this ControlType controlType)
        {
            return new Dictionary<string, string>
            {
                {DisplaySettingsKey, controlType.Value}
            };
        }
    }
}
