/*
 * Maps a stored project template variable set to its API resource, copying the slug value, the
 * version and each variable's fields one to one.
 */
using System.Linq;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Resources.ProjectTemplates;

namespace Octopus.Core.Features.ProjectTemplates
{
    public static class ProjectTemplateVariableExtensionMethods
    {
        public static ProjectTemplateVariableSetResource ToProjectTemplateVariablesResource(this ProjectTemplateVariableSet source)
        {
            // Sensitive variables keep their id, name, type, scope and description but get a null
            // Value, so their values are not carried in this resource; ToList runs the projection
            // at once rather than lazily.
            return new ProjectTemplateVariableSetResource(source.ProjectTemplateSlug.Value)
            {
                Version = source.Version,
                Variables = source.Variables.Select(variable =>
                        new ProjectTemplateVariableResource
                        {
                            Id = variable.Id,
                            Name = variable.Name,
                            Type = variable.Type,
                            Value = variable.IsSensitive ? null : variable.Value,
                            Scope = variable.Scope,
                            Description = variable.Description,
                        })
                    .ToList()
            };
        }
    }
}
