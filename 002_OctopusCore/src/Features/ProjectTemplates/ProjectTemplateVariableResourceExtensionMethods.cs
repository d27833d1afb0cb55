/*
 * Turns a list of API variable resources into a VariableCollection of VariableDeclaration entries,
 * passing null for the one argument the resource has no field for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Resources.ProjectTemplates;
using Octopus.Variables;

namespace Octopus.Core.Features.ProjectTemplates
{
    public static class ProjectTemplateVariableResourceExtensionMethods
    {
        public static VariableCollection ToVariableCollection(this IList<ProjectTemplateVariableResource> variableResources)
        {
            // A null, empty or whitespace Id gets a fresh GUID so every declaration has an id;
            // names are trimmed, so " Port " becomes "Port", and a null Name throws.
            return new VariableCollection(
                variableResources.Select(r => new VariableDeclaration(
                    string.IsNullOrWhiteSpace(r.Id) ? Guid.NewGuid().ToString() : r.Id,
                    r.Name.Trim(),
                    r.Value,
                    r.Type,
                    r.Scope,
                    null,
                    r.Description
                ))
            );
        }
    }
}
