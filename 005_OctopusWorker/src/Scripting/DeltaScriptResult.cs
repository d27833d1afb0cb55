/*
 * Adds a Matches extension to ScriptResult that is true only when PackageVerification exists and
 * its Hash equals the given hash.
 */
using Octopus.Worker.Common;
using Octopus.Worker.Tentacles;

namespace Octopus.Worker.Scripting
{
    public static class DeltaScriptResult
    {
        public static bool Matches(this ScriptResult scriptResult, string hash) => scriptResult.PackageVerification != null 
                                                                                   && scriptResult.PackageVerification.Hash == hash;
    }
}
