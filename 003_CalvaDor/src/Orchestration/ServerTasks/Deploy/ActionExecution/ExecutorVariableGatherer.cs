using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Variables;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octopus.CoreUtilities;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.BootstrapperScriptGenerators;
using CalvaDor.Orchestration.ServerTasks.Deploy.DeploymentPackage;
using Octopus.Core.Variables;
using Octostache;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution
{
    public class ExecutorVariableGatherer
    {
        // Order of precedence is:
        // 1. ModuleSearchPaths written by bootstrapper: Does not affect tools installed by /tools.
        // 2. Tools locations: With tools at /tools/{packageId}/{pathToTool}, setting /tools/{packageId} allows us to search for it.
        // 3. Extra variables provided here: Most likely from Action, which has final user access to fiddle with these.
        public static CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables.IImmutableVariableDictionary Gather(
            IBootstrapperScriptGenerator bootstrapperScriptGenerator, TargetManifest targetManifest,
            VariableCollection extraVariables,
            IReadOnlyList<DeploymentToolPackageVersion> tools)
        {
            var variables = targetManifest.GetVariables();
            // Module paths of all tools are joined with ';', so tools with paths A and B give
            // "A;B". Nothing is set when no paths are found.
            var modulePaths = string.Join(";", tools.SelectMany(t => bootstrapperScriptGenerator.GetModulePaths(t)));
            if (!string.IsNullOrEmpty(modulePaths))
            {
                variables[SpecialVariables.Calamari.Bootstrapper.ModulePaths] = modulePaths;
            }

            foreach (var tool in tools.Where(t => t.Package.Tool.ToolPathVariableToSet != null))
            {
                variables[tool.Package.Tool.ToolPathVariableToSet!] = bootstrapperScriptGenerator.GetPackageFolder(tool, PackageFolderUsage.AddingToVariables);
            }

            // Extra variables are written last, so they override the module path and tool path
            // values set above.
            foreach (var v in extraVariables)
            {
                variables[v.Name] = v.Value;
            }

            return new ImmutableVariableDictionary(variables);
        }
    }
}
