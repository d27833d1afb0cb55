/*
 * Flattens a process template usage's four parameter collections into one list of API resources.
 * Plain, sensitive, package and project values are gathered in that order, then each is mapped by
 * runtime type to its resource shape. Output order therefore follows the collections, not the
 * order of the type checks. Any other subtype of ProcessTemplateUsageParameterValue makes the
 * whole call throw, and no partial list is returned.
 */
using Octopus.Core.Features.Projects.MessageContracts;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Model.Projects;

public static class ProcessTemplateUsageExtensionMethods
{
    public static List<BaseProcessTemplateUsageParameterValueResource> MapParametersToResources(this ProcessTemplateUsage processTemplateUsage)
    {
        var parameterValues = new List<ProcessTemplateUsageParameterValue>();
        foreach (var parameterValue in processTemplateUsage.ParameterValues)
        {
            parameterValues.Add(parameterValue);
        }

        foreach (var parameterValue in processTemplateUsage.SensitiveParameterValues)
        {
            parameterValues.Add(parameterValue);
        }

        foreach (var parameterValue in processTemplateUsage.PackageParameterValues)
        {
            parameterValues.Add(parameterValue);
        }

        foreach (var parameterValue in processTemplateUsage.ProjectParameterValues)
        {
            parameterValues.Add(parameterValue);
        }

        var templateParameters = parameterValues.ToArray();
        var resources = new List<BaseProcessTemplateUsageParameterValueResource>();

        foreach (var p in templateParameters)
        {
            if (p is StringParameterValue stringValue)
            {
                // String and project values map to the same resource type and differ only in the
                // ProcessTemplateUsageParameterValueType tag passed here.
                resources.Add(new ProcessTemplateUsageParameterValueResource(stringValue.Name, ProcessTemplateUsageParameterValueType.String, stringValue.Value));
                continue;
            }

            if (p is SensitiveParameterValue sensitive)
            {
                // The inner value is wrapped in a PropertyValueResource whose flag is set to true,
                // which keeps it marked as sensitive in the resource.
                resources.Add(new ProcessTemplateUsageSensitiveParameterValueResource(sensitive.Name, new PropertyValueResource(sensitive.Value.Value, true)));
                continue;
            }

            if (p is PackageParameterValue package)
            {
                // Version is not a constructor argument of the package resource, so it is set
                // through the initializer.
                resources.Add(new ProcessTemplateUsagePackageParameterValueResource(package.Name, package.PackageId, package.Feed) { Version = package.Version });
                continue;
            }

            if (p is ProjectParameterValue projectValue)
            {
                resources.Add(new ProcessTemplateUsageParameterValueResource(projectValue.Name, ProcessTemplateUsageParameterValueType.Project, projectValue.Value));
                continue;
            }

            // Reached only for a value that matches none of the four type checks above.
            throw new ArgumentOutOfRangeException("Unknown parameter value type: " + p.GetType().Name);
        }

        return resources;
    }
}
