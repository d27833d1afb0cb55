/*
 * Turns a parameter string into a -scriptParameters argument quoted for PowerShell or bash; null
 * or empty input is returned unchanged, so the placeholder vanishes.
 */
using System;
using Newtonsoft.Json;

namespace Octopus.Worker.Scripting
{
    public class ScriptParametersPlaceholder
    {
        public static string ValueForPowerShell(string parameters)
        {
            if (!string.IsNullOrEmpty(parameters))
            {
                return $"-scriptParameters {EscapeForPowerShell(parameters)}";
            }
            return parameters;
        }

        public static string ValueForBash(string parameters)
        {
            if (!string.IsNullOrEmpty(parameters))
            {
                return $"-scriptParameters {EscapeForBash(parameters)}";
            }
            return parameters;
        }

        /// <summary>
        /// Single quotes are doubled and double quotes backslash-escaped, so It's "x" becomes
        /// 'It''s \"x\"'.
        /// </summary>
        public static string EscapeForPowerShell(string parameters)
        {
            var backTickEscaped = parameters.Replace("'", "''");
            var pwshString = backTickEscaped.Replace("\"", "\\\"");
            return $"'{pwshString}'";
        }
        
        /// <summary>
        /// Inside bash double quotes, characters other than the escaped double quotes, such as $,
        /// keep their meaning.
        /// </summary>
        static string EscapeForBash(string parameters)
        {
            var bashString = parameters.Replace("\"", "\\\"");
            return $"\"{bashString}\"";
        }
    }
}
