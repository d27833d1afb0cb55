/*
 * Emits the body of a bash case statement that maps each variable name to a call to
 * decode_servicemessagevalue with that variable's value. Both names and values are Base64-encoded
 * from UTF-8, a null value becomes the bare word null, and the arms are joined with the platform
 * newline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octostache;

namespace CalvaDor.Orchestration.Targets.Scripting.Bootstrappers
{
    public class BashBootstrapper : ScriptBootstrapper
    {
        public static string DeclareVariables(VariableDictionary variables)
        {
            return string.Join(Environment.NewLine, GetVariableSwitchConditions(variables));
        }

        // inlines the value as utf8 chars encoded as base64
        static string EncodeValue(string? value) => value is not null ? Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value)) : "null";

        static IEnumerable<string> GetVariableSwitchConditions(VariableDictionary variables)
        {
            return variables.GetNames().Select(variable =>
            {
                var variableValue = "decode_servicemessagevalue \"" + EncodeValue(variables.Get(variable)) + "\"";

                // Each arm is a quoted encoded name followed by ")", then the decode call, then
                // ";;". The tabs and \n characters inside an arm are fixed, so only the separators
                // between arms follow Environment.NewLine.
                return $"\t\"{EncodeValue(variable)}\"){'\n'}\t\t{variableValue}{'\n'}\t\t;;{'\n'}";
            });
        }
    }
}
