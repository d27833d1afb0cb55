/*
 * Maps a domain template parameter into a serializable resource, copying its name, label, help
 * text, display settings and values; neither constructor sets Id.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.TinyTypes;

namespace Octopus.Core.Resources.ProjectTemplates
{
    public class ProjectTemplateParameterResource
    {
        /// <summary>
        /// Empty collections let a deserialized or hand-built instance be read or added to without
        /// null checks.
        /// </summary>
        public ProjectTemplateParameterResource()
        {
            DisplaySettings = new Dictionary<string, string>();
            Values = new List<ProjectTemplateParameterValueResource>();
        }

        /// <summary>
        /// Chaining to this() runs first, then both collections are replaced. The dictionary is
        /// copied into a new one, so edits here leave the parameter's own settings untouched.
        /// </summary>
        public ProjectTemplateParameterResource(ProjectTemplateParameter parameter) : this()
        {
            Name = parameter.Name;
            Label = parameter.Label;
            HelpText = parameter.HelpText;
            DisplaySettings = new Dictionary<string, string>(parameter.DisplaySettings);
            Values = parameter.Values.Select(v => new ProjectTemplateParameterValueResource(v)).ToList();
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public string Label { get; set; }
        public string HelpText { get; set; }
        public Dictionary<string, string> DisplaySettings { get; set; }
        public List<ProjectTemplateParameterValueResource> Values { get; set; }
    }
}
