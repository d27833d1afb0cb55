/*
 * Maps each supported script syntax to the file extension for scripts of that kind, without a
 * leading dot; any other value, such as an undefined enum number, throws
 * ArgumentOutOfRangeException.
 */
using System;
using Octopus.Extensibility.Actions;

namespace Octopus.Core.Resources
{
    public static class ScriptSyntaxExtension
    {
        public static string GetExtension(this ScriptSyntax syntax)
        {
            switch (syntax)
            {
                case ScriptSyntax.PowerShell:
                    return "ps1";
                case ScriptSyntax.Bash:
                    return "sh";
                case ScriptSyntax.CSharp:
                    return "csx";
                case ScriptSyntax.FSharp:
                    return "fsx";
            }

            throw new ArgumentOutOfRangeException(nameof(syntax));
        }
    }
}
