/*
 * Reads script settings from action-and-target scoped variables: whether the script's source is a
 * package or a Git repository, and the script syntax as a ready-made variable name and value pair.
 */
using System;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.ExecutionsV2.Model
{
    public static class ActionAndTargetScopedVariablesExtensionMethods
    {
        /// <summary>
        /// Looks up the script source with a null default and compares it, ignoring case, against
        /// the package and Git repository values. An unset source matches neither and gives false.
        /// </summary>
        public static bool ScriptIsInPackageOrRepo(this IActionAndTargetScopedVariables variables)
        {
            var source = variables.Get(KnownVariables.Action.Script.ScriptSource, null);
            return KnownVariableValues.Action.Script.ScriptSource.Package.Equals(source, StringComparison.OrdinalIgnoreCase)
                   || KnownVariableValues.Action.Script.ScriptSource.GitRepository.Equals(source, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The value falls back to the name of the PowerShell syntax when the variable is unset.
        /// </summary>
        public static (string, string?) GetScriptSyntaxKeyValue(this IActionAndTargetScopedVariables variables)
        {
            return (SpecialVariables.Action.Script.Syntax, variables.Get(SpecialVariables.Action.Script.Syntax, ScriptSyntax.PowerShell.ToString()));
        }
    }
}
