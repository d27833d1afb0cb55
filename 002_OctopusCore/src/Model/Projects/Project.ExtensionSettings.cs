/*
 * Keeps the per-project extension settings list inside the project's Json column and lets it be
 * replaced as a whole.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Projects
{
    public partial class Project
    {
        /// <summary>
        /// The settings extensions keep for this project, one entry per extension.
        /// </summary>
        [NotMapped]
        public List<ExtensionSettingsValues> ExtensionSettings => Json.ExtensionSettings;

        public void ChangeExtensionSettings(IEnumerable<ExtensionSettingsValues>? extensionSettings)
        {
            // The input is copied before the clear, so passing the live ExtensionSettings list, or
            // a query over it, doesn't empty it; null clears all settings.
            var newSettings = extensionSettings?.ToList() ?? new List<ExtensionSettingsValues>();
            Json.ExtensionSettings.Clear();
            Json.ExtensionSettings.AddRange(newSettings);
        }

        internal partial class JsonColumn
        {
            public List<ExtensionSettingsValues> ExtensionSettings { get; set; } = new();
        }
    }
}
