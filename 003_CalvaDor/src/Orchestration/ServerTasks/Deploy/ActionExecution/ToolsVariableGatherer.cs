/*
 * Builds an Octostache variable dictionary from a list of deployment tool packages, using the
 * bootstrapper script generator to supply module paths and package folders. The module paths of
 * all tools are merged into one value. Each tool that names a target variable has its folder path
 * written to that variable.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.BootstrapperScriptGenerators;
using CalvaDor.Orchestration.ServerTasks.Deploy.DeploymentPackage;
using Octopus.Variables.Special;
using Octostache;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution
{
    public class ToolsVariableGatherer
    {
        public static VariableDictionary Gather(
            IBootstrapperScriptGenerator bootstrapperScriptGenerator,
            IReadOnlyList<DeploymentToolPackageVersion> tools)
        {
            var variables = new VariableDictionary();

            // a. Aggregate all tool Source Extension Paths against tools list and assign to SpecialVariable
            var extensionPaths =
                string.Join(";", tools.SelectMany(t => bootstrapperScriptGenerator.GetModulePaths(t)));

            // With no tools, or no paths, the join is empty and the module path variable stays
            // unset.
            if (!string.IsNullOrEmpty(extensionPaths))
            {
                variables[SpecialVariables.Calamari.Bootstrapper.ModulePaths] = extensionPaths;
            }

            // b. Add Source Folder path for tools that has "ToolPathVariableToSet" property set
            foreach (var tool in tools)
            {
                // Tools without a target variable are skipped. If two tools name the same
                // variable, the later tool overwrites the earlier value.
                if (tool.Package.Tool.ToolPathVariableToSet is not null)
                {
                    // SubFolder, when present, is appended to the package folder. Literal $HOME
                    // and $TentacleHome tokens then become env expressions, so "$HOME/x" becomes
                    // "#{env:HOME}/x".
                    variables[tool.Package.Tool.ToolPathVariableToSet] =
                        (tool.Package.Tool.SubFolder is null
                            ? bootstrapperScriptGenerator.GetPackageFolder(tool, PackageFolderUsage.AddingToVariables)
                            : Path.Combine(bootstrapperScriptGenerator.GetPackageFolder(tool, PackageFolderUsage.AddingToVariables), tool.Package.Tool.SubFolder))
                        .Replace("$HOME", "#{env:HOME}")
                        .Replace("$TentacleHome", "#{env:TentacleHome}");
                }
            }

            return variables;
        }
    }
}
