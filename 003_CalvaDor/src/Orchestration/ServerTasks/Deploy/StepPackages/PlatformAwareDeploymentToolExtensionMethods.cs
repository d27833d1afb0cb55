using System.Collections.Generic;
using System.Linq;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages
{
    public static class PlatformAwareDeploymentToolExtensionMethods
    {
        public static IEnumerable<PlatformAwareDeploymentTool> EnumerateWithNoDuplicates(this IEnumerable<PlatformAwareDeploymentTool> toolsToInstall)
        {
            // De-duplicate the tools, as some tools will appear multiple times in AutofacFeatureTypes
            // Note: we don't want to dedupe Calamari, as we need it twice
            var uniqueTools = toolsToInstall.ToHashSet(new PlatformAwareDeploymentToolEqualityComparer());
            // Calamari is never returned here, even once. Callers must supply it separately.
            foreach (var tool in uniqueTools.Where(tool => tool.ToolId != CalamariDeploymentTool.CalamariId))
                yield return tool;
        }
    }
}
