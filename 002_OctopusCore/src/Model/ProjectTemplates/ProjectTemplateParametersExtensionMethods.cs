/*
 * Turns project template parameters into variable collections in two ways: from the values a
 * templated project supplies, and from the values stored on the template's own parameters. Each
 * call makes its own UniqueSlugGenerator, which supplies the id of every declaration in that call,
 * and adds each declaration with AddOrReplace. Supplied values are only used when a parameter with
 * a matching name exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Serialization.Ocl.Transformation.Transforms;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Variables;

namespace Octopus.Core.Model.ProjectTemplates;

public static class ProjectTemplateParametersExtensionMethods
{
    /// <summary>
    /// Runs through four kinds of supplied values in a fixed order (parameter, package, project,
    /// sensitive), and turns each one that matches a parameter into a variable named after that
    /// parameter.
    /// </summary>
    public static VariableCollection GetTemplatedProjectParameterValues(
        this IReadOnlyList<ProjectTemplateParameter> parameters,
        TemplatedProjectValues? projectTemplateValues,
        IControlTypeRegistry controlTypeRegistry)
    {
        var uniqueSlugGenerator = new UniqueSlugGenerator();
        var result = new VariableCollection();

        // With nothing supplied the result is an empty collection, not null.
        if (projectTemplateValues is null)
            return result;

        // Every variable built here shares this scope: the Channel field set to the string "True".
        var scope = new ScopeSpecificationBuilder().Set(ScopeField.Channel, bool.TrueString).Build();

        foreach (var value in projectTemplateValues.ParameterValues)
        {
            // Takes the first parameter whose name matches, ignoring case; a value named "region"
            // matches a parameter "Region", and the variable gets the parameter's spelling.
            var parameter = parameters.FirstOrDefault(p => p.Name.Equals(value.Name, StringComparison.OrdinalIgnoreCase));

            // A value with no matching parameter is skipped and makes no variable.
            if (parameter == null)
                continue;

            var variableDeclaration = new VariableDeclaration(uniqueSlugGenerator.GetUniqueSlug(parameter.Name), parameter.Name, value.Value, VariableType.String, scope, helpText: parameter.HelpText);
            result.AddOrReplace(variableDeclaration);
        }

        foreach (var value in projectTemplateValues.PackageParameterValues)
        {
            var parameter = parameters.FirstOrDefault(p => p.Name.Equals(value.Name, StringComparison.OrdinalIgnoreCase));
            if (parameter == null)
                continue;

            // For package values, the variable's value is the package id.
            var variableDeclaration = new VariableDeclaration(uniqueSlugGenerator.GetUniqueSlug(parameter.Name), parameter.Name, value.PackageId, VariableType.String, scope, helpText: parameter.HelpText);
            result.AddOrReplace(variableDeclaration);
        }

        foreach (var value in projectTemplateValues.ProjectParameterValues)
        {
            var parameter = parameters.FirstOrDefault(p => p.Name.Equals(value.Name, StringComparison.OrdinalIgnoreCase));
            if (parameter == null)
                continue;

            var variableDeclaration = new VariableDeclaration(uniqueSlugGenerator.GetUniqueSlug(parameter.Name), parameter.Name, value.Value, VariableType.String, scope, helpText: parameter.HelpText);
            result.AddOrReplace(variableDeclaration);
        }

        foreach (var value in projectTemplateValues.SensitiveParameterValues)
        {
            var parameter = parameters.FirstOrDefault(p => p.Name.Equals(value.Name, StringComparison.OrdinalIgnoreCase));
            if (parameter == null)
                continue;

            // Sensitive values are unwrapped and given the type VariableType.Sensitive, unlike the
            // other three kinds, which are String.
            var variableDeclaration = new VariableDeclaration(uniqueSlugGenerator.GetUniqueSlug(parameter.Name), parameter.Name, value.Value.Value, VariableType.Sensitive, scope, helpText: parameter.HelpText);
            result.AddOrReplace(variableDeclaration);
        }

        return result;
    }

    /// <summary>
    /// Builds unscoped variables from each parameter's stored values, typed by the parameter's
    /// control type; a parameter with several values gives one declaration per value.
    /// </summary>
    public static VariableCollection GetProjectTemplateParameterValues(
        this IReadOnlyList<ProjectTemplateParameter> parameters,
        ProjectTemplateSlug projectTemplateSlug,
        IControlTypeRegistry controlTypeRegistry,
        IVariableTypeRegistry variableTypeRegistry)
    {
        var uniqueSlugGenerator = new UniqueSlugGenerator();
        var result = new VariableCollection();
        foreach (var parameter in parameters)
        {
            var variableType = parameter.GetVariableType(controlTypeRegistry);

            var isAccount = parameter.IsAccount(controlTypeRegistry, variableTypeRegistry);

            foreach (var value in parameter.Values)
            {
                // Convert the name and value to be variable names
                var contextVariableName = isAccount ? $"ProjectTemplates[{projectTemplateSlug}].{parameter.Name}" : parameter.Name;
                // An account parameter's value goes under a template-qualified name, and a second
                // String variable with the plain name points at it. If the slug formats as web,
                // parameter Aws gives Aws = "ProjectTemplates[web].Aws", plus
                // ProjectTemplates[web].Aws holding the account value.
                if (isAccount)
                {
                    var variableDeclaration = new VariableDeclaration(uniqueSlugGenerator.GetUniqueSlug(parameter.Name), parameter.Name, contextVariableName, VariableType.String, helpText: parameter.HelpText);
                    result.AddOrReplace(variableDeclaration);
                }

                // Other parameters use their plain name; the stored value is unwrapped through two
                // Value layers.
                var variableDeclarationForParameter = new VariableDeclaration(uniqueSlugGenerator.GetUniqueSlug(parameter.Name), contextVariableName, value.Value.Value, variableType, helpText: parameter.HelpText);

                result.AddOrReplace(variableDeclarationForParameter);
            }
        }

        return result;
    }
}
