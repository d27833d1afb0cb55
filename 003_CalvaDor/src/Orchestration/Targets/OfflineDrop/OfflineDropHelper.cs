/*
 * Builds variables file names for the offline drop and escapes text embedded in its double-quoted
 * PowerShell strings.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Executions;
using Octopus.Shared.Util;

namespace CalvaDor.Orchestration.Targets.OfflineDrop
{
    public static class OfflineDropHelper
    {
        static readonly Regex PowershellCharactersToEscape = new("['\"\\$]", RegexOptions.Compiled);

        /// <summary>
        /// Builds machine.project.action.variables with '$' stripped from each part and invalid
        /// file name characters removed, then applies Limit with 255 minus the extension length;
        /// e.g. .secret (7 characters) gives 248.
        /// </summary>
        public static Result<string> GetVariablesFileName(string? machineName, string? projectName, string? actionName, string extension)
        {
            if (!extension.StartsWith('.'))
                return Result<string>.CreateError(KnownExecutionError.CreateGeneralError("Extension must start with a dot"));

            // Maintain backwards compatibility by naming variable files like this
            var legacyVariablesSafeScriptName = $"{Sanitize(machineName!)}.{Sanitize(projectName!)}.{Sanitize(actionName!)}.variables";
            return Result<string>.CreateSuccess(legacyVariablesSafeScriptName.RemoveInvalidFileNameChars().Limit(255 - extension.Length) + extension);

            static string Sanitize(string value)
            {
                var substitutionChars = new[] { '$' };
                return new string(value.Where(c => !substitutionChars.Contains(c)).ToArray());
            }
        }

        /// <summary>
        /// Prefixes each ', " and $ with a backtick, PowerShell's escape character, so a$b becomes
        /// a`$b.
        /// </summary>
        public static string EscapePowershellCharacters(string value)
        {
            return PowershellCharactersToEscape.Replace(value, @"`$&");
        }
    }
}
