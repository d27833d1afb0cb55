/*
 * Builds commands for scripts that run on the server itself: an inline script in a given syntax,
 * or a script taken from a stored package with a file name and parameters. Both take the target
 * manifest and the precondition checks.
 */
using System.Collections.Generic;
using Octopus.Core.Packages;
using Octopus.Core.Resources;
using Octopus.Core.Model.Variables;
using Octopus.Tentacle.Contracts;
using Octopus.Worker.Common;

namespace Octopus.Worker.Server
{

    public interface IServerScriptCommandFactory
    {
        StartScriptCommand RunScript(
            string scriptBody, 
            ScriptSyntax syntax, 
            TargetManifest targetManifest,
            IEnumerable<ITargetPreconditionCheck> preconditionChecks);

        StartScriptCommand RunScriptFromPackage(
            StoredPackage stagedPackage, 
            string scriptFileName, 
            string scriptParameters, 
            TargetManifest targetManifest, 
            IEnumerable<ITargetPreconditionCheck> preconditionChecks);
    }
}
