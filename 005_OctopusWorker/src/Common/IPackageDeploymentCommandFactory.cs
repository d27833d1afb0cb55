/*
 * Builds the StartScriptCommand objects for package-based targets. These cover health checks, ad
 * hoc and packaged scripts, package deployment, Docker run, network and stop, retention cleaning,
 * file transfer and Calamari extraction. Every method except HealthCheck and
 * ExtractCalamariPackage also takes the precondition checks, so they travel with the command.
 */
using System.Collections.Generic;
using System.IO;
using Octopus.Core.Packages;
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;
using Octopus.Tentacle.Contracts;

namespace Octopus.Worker.Common
{
    public interface IPackageDeploymentCommandFactory
    {
        /// <summary>
        /// Takes a variable collection rather than a full manifest, plus an optional custom script,
        /// and no precondition checks.
        /// </summary>
        StartScriptCommand HealthCheck(string customScript, VariableCollection variables);

        StartScriptCommand RunScript(
            string script,
            ScriptSyntax syntax,
            TargetManifest targetManifest,
            IEnumerable<ITargetPreconditionCheck> preconditionChecks);

        StartScriptCommand RunScriptFromPackage(StagedPackage stagedPackage,
            string scriptFileName,
            string scriptParameters,
            TargetManifest targetManifest,
            IEnumerable<ITargetPreconditionCheck> preconditionChecks);

        /// <summary>
        /// Takes the Calamari package as a stream and, unlike most other commands here, no
        /// precondition checks.
        /// </summary>
        StartScriptCommand ExtractCalamariPackage(Stream calamariPackageFile);

        StartScriptCommand DeployPackage(StagedPackage stagedPackage, TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks);
        StartScriptCommand DockerRun(StagedPackage stagedPackage, TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks);
        StartScriptCommand DockerNetwork(TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks);
        StartScriptCommand DockerStop(TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks);
        StartScriptCommand Clean(string retentionPolicySet, RetentionUnit unit, int quantity, IEnumerable<ITargetPreconditionCheck> preconditionChecks);

        /// <summary>
        /// useCalamari defaults to false when not given.
        /// </summary>
        StartScriptCommand TransferPackage(string filePath, TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks, bool useCalamari = false);
    }
}
