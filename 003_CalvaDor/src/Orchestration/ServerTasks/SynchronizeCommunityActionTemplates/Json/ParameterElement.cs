/*
 * Holds one template parameter as read from JSON: its name, label, help text, default value and
 * display settings.
 */
using System.Collections.Generic;

namespace CalvaDor.Orchestration.ServerTasks.SynchronizeCommunityActionTemplates.Json
{
    public class ParameterElement
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public string HelpText { get; set; }
        public string DefaultValue { get; set; }
        public Dictionary<string, string> DisplaySettings { get; set; }
    }
}
