/*
 * Maps the variables held for a project template into an API resource. The resource is keyed by
 * the template slug's value, and each variable declaration is copied in order into a new
 * VariableResource appended to its Variables list.
 */
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;
using Octopus.Core.Resources.ProjectTemplates;

namespace Octopus.Core.Mapping.Mappings.ProjectTemplatesMappings;

public static class ProjectTemplateVariableExtensionMethods
{
    public static ProjectTemplateVariablesResource ToProjectTemplateVariablesResource(
        this ProjectTemplateVariables source)
    {
        var variablesResource =
            new ProjectTemplateVariablesResource(source.ProjectTemplateSlug.Value);

        foreach (var variableDeclaration in source.Variables)
        {
            var variableResource = new VariableResource
            {
                Id = variableDeclaration.Id,
                IsEditable = false, // Variables are currently always read-only via the API
                Name = variableDeclaration.Name,
                IsSensitive = variableDeclaration.IsSensitive,
                Value = variableDeclaration.IsSensitive ? null : variableDeclaration.Value,
                Scope = variableDeclaration.Scope,
                Type = variableDeclaration.Type,
                Description = variableDeclaration.Description,
                Prompt = variableDeclaration.Prompt
            };
            variablesResource.Variables.Add(variableResource);
        }
        
        return variablesResource;
    }
}
