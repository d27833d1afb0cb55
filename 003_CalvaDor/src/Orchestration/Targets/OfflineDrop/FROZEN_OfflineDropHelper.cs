/*
 * Builds a file name for a variables file from a machine, project and action name, and escapes
 * text so it can be placed inside PowerShell strings.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Octopus.Shared.Util;

namespace CalvaDor.Orchestration.Targets.OfflineDrop
{

    public static class FROZEN_OfflineDropHelper
    {
        public static string GetVariablesFileName(IOctopusFileSystem fileSystem, string machineName, string projectName, string actionName, string extension)
        {
            if (!extension.StartsWith('.')) throw new ArgumentException("Extension must start with a dot", nameof(extension));
            // The name is limited to 255 minus the extension length before the extension is added,
            // so the full name stays within 255 characters; with ".json" the stem is cut to 250.
            return fileSystem.RemoveInvalidFileNameChars($"{Sanitize(machineName)}.{Sanitize(projectName)}.{Sanitize(actionName)}.variables").Limit(255-extension.Length)+extension;
        }

        private static string Sanitize(string value)
        {
            var substitutionChars = new[] { '$' };

            // Only '$' is stripped, so "a$b" becomes "ab".
            return new string(value.Where(c => !substitutionChars.Contains(c)).ToArray());
        }

        private static readonly Regex PowershellCharactersToEscape = new Regex("['\"\\$]");

        public static string EscapePowershellCharacters(string value)
        {
            // $& puts the matched character back, so each quote or dollar gets a backtick before
            // it: it's becomes it`'s.
            return PowershellCharactersToEscape.Replace(value, "`$&");
        }
    }
}
