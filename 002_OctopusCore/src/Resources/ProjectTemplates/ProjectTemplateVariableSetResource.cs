/*
 * Holds a template's variables under its slug. The constructor starts an empty variable list, and
 * Version stays 0 until it is set.
 */
using System.Collections.Generic;

namespace Octopus.Core.Resources.ProjectTemplates
{
    public class ProjectTemplateVariableSetResource
    {
        public ProjectTemplateVariableSetResource(string projectTemplateSlug)
        {
            ProjectTemplateSlug = projectTemplateSlug;
            Variables = new List<ProjectTemplateVariableResource>();
        }

        public string ProjectTemplateSlug { get; set; }
        public int Version { get; set; }
        public IList<ProjectTemplateVariableResource> Variables { get; set; }
    }
}
