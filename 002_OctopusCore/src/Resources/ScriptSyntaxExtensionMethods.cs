/*
 * Maps a script syntax to its file extension, without a leading dot.
 */
using System;
using Octopus.Variables;

namespace Octopus.Core.Resources
{
    public static class ScriptSyntaxExtensionMethods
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
            }

            // Any other value, including an undefined enum value, throws here rather than
            // returning an extension.
            throw new ArgumentOutOfRangeException(nameof(syntax));
        }
    }
}
