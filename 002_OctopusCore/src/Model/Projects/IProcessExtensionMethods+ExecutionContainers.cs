using System.Collections.Generic;
using System.Linq;
using Octopus.Variables;

namespace Octopus.Core.Model.Projects;

public static partial class IProcessExtensionMethods
{
    /// <summary>
    /// Actions among <paramref name="elements"/> that run inside an execution container take their
    /// tools from the container's image, so they are marked not to use the bundled tools; the other
    /// actions are left as they are.
    /// </summary>
    public static void SetUseBundledToolsForExecutionContainerActions(this IProcess process, IReadOnlyList<IProcessElement> elements)
    {
        foreach (var action in elements.OfType<DeploymentStep>().SelectMany(step => step.Actions))
        {
            if (action.Container != null && action.Container.IsConfigured())
                action.Properties[KnownVariables.Action.UseBundledTooling] = new PropertyValue(bool.FalseString, false);
        }
    }
}
