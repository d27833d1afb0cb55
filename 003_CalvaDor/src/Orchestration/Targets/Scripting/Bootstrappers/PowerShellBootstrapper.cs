// PowerShellBootstrapper, which no part held: written from its caller (TentacleHealthCheckScriptLoader fills the health-check script's {{VariableDeclarations}} with it), beside BashBootstrapper.
using System;
using System.Collections.Generic;
using System.Linq;
using Octostache;

namespace CalvaDor.Orchestration.Targets.Scripting.Bootstrappers
{
    public class PowerShellBootstrapper : ScriptBootstrapper
    {
        /// <summary>
        /// Returns one PowerShell switch branch per variable, joined by the platform newline.
        /// </summary>
        public static string DeclareVariables(VariableDictionary variables)
        {
            return string.Join(Environment.NewLine, GetVariableSwitchConditions(variables));
        }

        // inlines the value as utf8 chars encoded as base64
        static string EncodeValue(string? value) => value is not null ? Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value)) : "null";

        /// <summary>
        /// The name and the value are both base64-encoded as UTF-8, so quotes and newlines cannot
        /// break the switch syntax; a null value gives $null.
        /// </summary>
        static IEnumerable<string> GetVariableSwitchConditions(VariableDictionary variables)
        {
            return variables.GetNames().Select(variable =>
            {
                var value = variables.Get(variable);
                var variableValue = value is null
                    ? "$null"
                    : "[System.Text.Encoding]::UTF8.GetString([Convert]::FromBase64String(\"" + EncodeValue(value) + "\"))";

                return $"\t\t\"{EncodeValue(variable)}\" {{ {variableValue} }}";
            });
        }
    }
}
