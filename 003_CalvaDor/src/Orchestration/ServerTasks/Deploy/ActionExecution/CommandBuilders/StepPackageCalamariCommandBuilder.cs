/*
 * Builds a manifest-driven Calamari command for step packages. Variables go into a
 * TargetManifestBuilder wrapped around the given target manifest, and tools collect in a list.
 * Build then assembles a fixed execute-manifest command from the manifest's variable collection
 * and encryption key, the builder's additional secret variables and the tools. Most argument, data
 * file, isolation and description calls of the interface throw NotSupportedException, so callers
 * may use only tools, variables and the container override. Static extension methods expose the
 * manifest builder and package information by casting an ICalamariCommandBuilder back to this
 * class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Orchestration.Targets.Scripting;
using Octopus.Core.StepPackages;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.ExecutionsV2.Model.StepPackages;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;
using CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ScriptFileSpec;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.CommandBuilders
{
    [Obsolete("Use IV3ScriptStepCommandBuilder instead (behind feature toggle ExecutionV2)")]
    internal class StepPackageCalamariCommandBuilder : ICalamariCommandBuilder, IActionHandlerCommand
    {
        readonly CalamariFlavour flavour;
        readonly List<IDeploymentTool> tools = new();
        readonly IExecutor executor;
        /// <summary>
        /// May be null at construction, but Build dereferences it. A builder created without a
        /// manifest therefore fails with NullReferenceException when built.
        /// </summary>
        readonly TargetManifest? targetManifest;
        /// <summary>
        /// Not readonly because ForceIgnoreActionContainerDetails clears it. Build only checks
        /// whether it is null.
        /// </summary>
        ActionContainerDetails? actionContainerDetails;
        readonly ScriptOutputActionHandler scriptOutputActionHandler;
        readonly TargetManifestBuilder builder;

        public StepPackageCalamariCommandBuilder(CalamariFlavour flavour,
            IExecutor executor,
            TargetManifest? targetManifest,
            ActionContainerDetails? actionContainerDetails,
            ScriptOutputActionHandler scriptOutputActionHandler)
        {
            this.flavour = flavour;
            this.executor = executor;
            this.targetManifest = targetManifest;
            this.actionContainerDetails = actionContainerDetails;
            this.scriptOutputActionHandler = scriptOutputActionHandler;
            // This constructor supplies no package acquisition information, so the retriever
            // starts from an empty array. The other constructor passes the caller's sequence
            // instead.
            PackageInformationRetriever = new PackageInformationRetriever(Array.Empty<PackageAcquisitionInformation>());
            builder = new TargetManifestBuilder(targetManifest);
        }

        public StepPackageCalamariCommandBuilder(CalamariFlavour flavour,
            IExecutor executor,
            TargetManifest? targetManifest,
            IEnumerable<PackageAcquisitionInformation> packageAcquisitionInformation,
            ActionContainerDetails? actionContainerDetails,
            ScriptOutputActionHandler scriptOutputActionHandler)
        {
            this.flavour = flavour;
            this.executor = executor;
            this.targetManifest = targetManifest;
            this.actionContainerDetails = actionContainerDetails;
            this.scriptOutputActionHandler = scriptOutputActionHandler;
            PackageInformationRetriever = new PackageInformationRetriever(packageAcquisitionInformation);
            builder = new TargetManifestBuilder(targetManifest);
        }

        public IPackageInformationRetriever PackageInformationRetriever { get; }
        
        public ITargetManifestBuilder TargetManifestBuilder => builder;

        /// <summary>
        /// From here on, this builder does not support the interface's argument and data file
        /// members; each one throws whenever it is called.
        /// </summary>
        public ICalamariCommandBuilder WithStagedPackageArgument() => throw new NotSupportedException();

        public ICalamariCommandBuilder WithArgument(string name) => throw new NotSupportedException();

        public ICalamariCommandBuilder WithArgument(string name, string value) => throw new NotSupportedException();

        public ICalamariCommandBuilder WithDataFile(string fileContents, string fileName = null) => throw new NotSupportedException();

        public ICalamariCommandBuilder WithDataFileNoBom(string fileContents, string fileName = null) => throw new NotSupportedException();

        public ICalamariCommandBuilder WithDataFile(byte[] fileContents, string fileName = null) => throw new NotSupportedException();

        public ICalamariCommandBuilder WithDataStream_DangerousInResilientPipeline(Stream fileContents, string fileName = null, Action<int> progress = null) => throw new NotSupportedException();

        public ICalamariCommandBuilder WithDataFileAsArgument(string argumentName, string fileContents, string fileName = null) => throw new NotSupportedException();

        public ICalamariCommandBuilder WithDataFileAsArgument(string argumentName, byte[] fileContents, string fileName = null) => throw new NotSupportedException();

        public ICalamariCommandBuilder WithTool(IDeploymentTool tool)
        {
            tools.Add(tool);
            return this;
        }
        /// <summary>
        /// Stored in the manifest builder. Build reads the builder only for its
        /// AdditionalSecretVariables, alongside the original manifest's variable collection.
        /// </summary>
        public ICalamariCommandBuilder WithVariable(string name, string value, bool isSensitive = false)
        {
            builder.WithVariable(name, value, isSensitive);
            return this;
        }

        /// <summary>
        /// Writes the flag as its bool.ToString text, "True" or "False", through the string
        /// overload.
        /// </summary>
        public ICalamariCommandBuilder WithVariable(string name, bool value, bool isSensitive = false) => WithVariable(name, value.ToString(), false);

        /// <summary>
        /// Each call creates a new command from the current state. The last argument is true
        /// exactly when no action container details remain, for example after
        /// ForceIgnoreActionContainerDetails has been called.
        /// </summary>
        public CalamariCommand Build() =>
            new(flavour,
                "execute-manifest",
                Array.Empty<Argument>(),
                tools,
                new CalamariNoPlatformConstraint(),
                Array.Empty<IScriptFileSpec>(),
                new BuiltTargetManifest(targetManifest!.VariableCollection, targetManifest.EncryptionKey),
                builder.AdditionalSecretVariables,
                null,
                "RunningScript",
                actionContainerDetails == null);

        /// <summary>
        /// Isolation settings, naming, describing and platform constraints are not supported
        /// either. Build always uses no platform constraint.
        /// </summary>
        public ICalamariCommandBuilder WithIsolation(ExecutionIsolation executionIsolation) => throw new NotSupportedException();

        public ICalamariCommandBuilder WithIsolationTimeout(TimeSpan mutexTimeout) => throw new NotSupportedException();

        public ICalamariCommandBuilder WithIsolationName(string name) => throw new NotSupportedException();

        /// <summary>
        /// Clearing the details changes only the final flag that Build passes, not any other
        /// command value.
        /// </summary>
        public ICalamariCommandBuilder ForceIgnoreActionContainerDetails()
        {
            actionContainerDetails = null;
            return this;
        }

        public string Describe() => throw new NotSupportedException();

        public ICalamariCommandBuilder WithPlatformConstraint(CalamariPlatformConstraint constraint) => throw new NotSupportedException();

        /// <summary>
        /// Sends this builder to the visitor's Calamari overload, which hands it to the Calamari
        /// command executor.
        /// </summary>
        public void Accept(IActionCommandVisitor visitor) => visitor.Visit(this);
    }

    public static class CalamariCommandBuilderExtensionMethods
    {
        /// <summary>
        /// The cast throws InvalidCastException for any ICalamariCommandBuilder that is not a
        /// StepPackageCalamariCommandBuilder, so callers must hold one of these.
        /// </summary>
        [Obsolete("Use IV3ScriptStepCommandBuilder instead (behind feature toggle ExecutionV2)")]
        public static ITargetManifestBuilder GetTargetManifestBuilder(this ICalamariCommandBuilder builder) => ((StepPackageCalamariCommandBuilder)builder).TargetManifestBuilder;


        /// <summary>
        /// Same cast rule. Returns the retriever built at construction, which is empty when the
        /// constructor without package information was used.
        /// </summary>
        [Obsolete("Use IV3ScriptStepCommandBuilder instead (behind feature toggle ExecutionV2)")]
        public static IPackageInformationRetriever GetPackageInformationRetriever(this ICalamariCommandBuilder builder) => ((StepPackageCalamariCommandBuilder)builder).PackageInformationRetriever;
    }
}
