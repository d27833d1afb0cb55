/*
 * Builds Tentacle StartScriptCommand objects for deployment work on a target. The work covers
 * health checks, running scripts, extracting Calamari, deploying Java packages, invoking Java
 * integration classes, Docker run, network and stop, retention cleanup and package transfer. Most
 * methods take the precondition checks that apply to the command. The bundled package details
 * identify which bundled package a command relies on.
 */
using System.Collections.Generic;
using System.IO;
using Octopus.Core.Model.Variables;
using Octopus.Variables;
using Octopus.Core.Packages;
using Octopus.Core.Resources;
using Octopus.Extensibility.Actions;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.Orchestration.Targets.Common
{
    public interface IPackageDeploymentCommandFactory
    {
        StartScriptCommand HealthCheck(string customScript, VariableCollection variables);

        /// <summary>
        /// The isolation level defaults to NoIsolation unless the caller passes another level.
        /// </summary>
        StartScriptCommand RunScript(string script, ScriptSyntax syntax, TargetManifest targetManifest,
            IEnumerable<ITargetPreconditionCheck> preconditionChecks, BundledPackageDetails packageDetails,
            ScriptIsolationLevel defaultIsolationLevel = ScriptIsolationLevel.NoIsolation);

        /// <summary>
        /// The caller supplies the Calamari package as an open stream. ITentacleCommandFactory adds
        /// an overload that also takes a support package.
        /// </summary>
        StartScriptCommand ExtractCalamariPackage(Stream calamariPackageFile, BundledPackageDetails packageDetails);
        StartScriptCommand DeployJavaPackage(StagedPackage stagedPackage, TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks, BundledPackageDetails packageDetails);
        StartScriptCommand InvokeJavaIntegrationLibrary(string javaClass, IEnumerable<KeyValuePair<string, string>> environmentVariables, TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditions);
        StartScriptCommand DockerRun(StagedPackage stagedPackage, TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks);
        StartScriptCommand DockerNetwork(TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks);
        StartScriptCommand DockerStop(TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks);
        /// <summary>
        /// Retention is given as a policy set name plus a quantity measured in a RetentionUnit.
        /// </summary>
        StartScriptCommand Clean(string retentionPolicySet, RetentionUnit unit, int quantity, IEnumerable<ITargetPreconditionCheck> preconditionChecks, BundledPackageDetails packageDetails);
        StartScriptCommand TransferPackage(string filePath, TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks, bool useCalamari = false);
    }
}
