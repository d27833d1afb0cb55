/*
 * Holds a project template's variables for transfer, tied to an owner id and a version number.
 */
using System.Collections.Generic;

namespace Octopus.Core.Resources.ProjectTemplates
{
    public class ProjectTemplateVariablesResource
    {
        public ProjectTemplateVariablesResource(string ownerId)
        {
            this.OwnerId = ownerId;
            // Starts empty so callers can add variables without a null check.
            this.Variables = new List<VariableResource>();
        }

        public string OwnerId { get; set; }
        
        public int Version { get; set; }
        
        public IList<VariableResource> Variables { get; set; }
    }
}
