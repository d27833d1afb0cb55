/*
 * Accumulates the pieces of one Calamari run: named arguments, data files, deployment tools and
 * extra variables. They are added through chained With calls that each return the same builder,
 * and Execute hands them all to the executor. Data file paths come from the executor's file namer.
 * String contents are encoded as UTF-8 with or without a byte order mark before being wrapped as
 * streams. With calls may come in any order before Execute, and arguments and files keep the order
 * in which they were added.
 */
using System;
using System.Collections.Generic;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Util;
using Octostache;
using Halibut;
using Octopus.Core.Model.Variables;
using Octopus.Variables;
using Octopus.CoreUtilities;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.CommandBuilders
{
    public class RunCalamariCommandBuilder : IRunCalamariCommandBuilder
    {
        private readonly string actionName;
        private readonly CalamariFlavour flavour;
        private readonly string toolCommand;
        private readonly IExecutor executor;
        private readonly TargetManifest targetManifest;
        private readonly IActionAndTargetScopedVariables variables;
        private readonly Maybe<string> stagedPackagePath;
        /// <summary>
        /// These collections are appended to on every With call and never cleared, so a second
        /// Execute passes the same accumulated state again.
        /// </summary>
        private readonly List<Argument> arguments = new List<Argument>();
        private readonly List<ScriptFile> files = new List<ScriptFile>();
        private readonly List<IDeploymentTool> tools = new List<IDeploymentTool>();
        private readonly VariableCollection extraVariables = new VariableCollection();

        public RunCalamariCommandBuilder(string actionName, CalamariFlavour flavour, string toolCommand, IExecutor executor, TargetManifest targetManifest, IActionAndTargetScopedVariables variables, Maybe<string> stagedPackagePath)
        {
            this.actionName = actionName;
            this.flavour = flavour;
            this.toolCommand = toolCommand;
            this.executor = executor;
            this.targetManifest = targetManifest;
            this.variables = variables;
            this.stagedPackagePath = stagedPackagePath;
        }

        /// <summary>
        /// Adds a "package" argument holding the staged path; throws if the builder was created
        /// with no staged package.
        /// </summary>
        public IRunCalamariCommandBuilder WithStagedPackageArgument()
        {
            if (stagedPackagePath.None())
                throw new Exception("No package has been staged");
            return WithArgument("package", stagedPackagePath.Value);
        }

        /// <summary>
        /// Adds an argument that has a name but no value.
        /// </summary>
        public IRunCalamariCommandBuilder WithArgument(string name)
        {
            arguments.Add(new Argument(name));
            return this;
        }

        public IRunCalamariCommandBuilder WithArgument(string name, string value)
        {
            arguments.Add(new Argument(name, value));
            return this;
        }

        public IRunCalamariCommandBuilder WithDataFile(string fileContents, string fileName = null)
        {
            return WithDataFile(fileContents.EncodeInUtf8Bom(), fileName);
        }

        public IRunCalamariCommandBuilder WithDataFileNoBom(string fileContents, string fileName = null)
        {
            return WithDataFile(fileContents.EncodeInUtf8NoBom(), fileName);
        }

        /// <summary>
        /// The file namer turns the optional name, which may be null, into a data file path. The
        /// bytes are added as a file without any argument pointing to them, unlike
        /// WithDataFileAsArgument.
        /// </summary>
        public IRunCalamariCommandBuilder WithDataFile(byte[] fileContents, string fileName = null)
        {
            var path = executor.FileNamer.GetDataFileName(fileName);
            files.Add(new ScriptFile(path, DataStream.FromBytes(fileContents)));
            return this;
        }

        /// <summary>
        /// String contents are encoded as UTF-8 with a byte order mark before delegating to the
        /// byte overload.
        /// </summary>
        public IRunCalamariCommandBuilder WithDataFileAsArgument(string argumentName, string fileContents, string fileName = null)
            => WithDataFileAsArgument(argumentName, fileContents.EncodeInUtf8Bom(), fileName);

        /// <summary>
        /// The path is named first so the same value serves as both the argument and the file
        /// location. For example, WithDataFileAsArgument("template", bytes) adds argument
        /// template=&lt;path&gt; and a file at that same path.
        /// </summary>
        public IRunCalamariCommandBuilder WithDataFileAsArgument(string argumentName, byte[] fileContents, string fileName = null)
        {
            var path = executor.FileNamer.GetDataFileName(fileName);
            WithArgument(argumentName, path);
            files.Add(new ScriptFile(path, DataStream.FromBytes(fileContents)));
            return this;
        }

        public IRunCalamariCommandBuilder WithTool(IDeploymentTool tool)
        {
            tools.Add(tool);
            return this;
        }

        /// <summary>
        /// Stored in extraVariables, which Execute passes to the executor alongside the arguments
        /// and files.
        /// </summary>
        public IRunCalamariCommandBuilder WithVariable(string name, string value, bool isSensitive = false)
        {
            extraVariables.Add(name, value, isSensitive);
            return this;
        }

        /// <summary>
        /// The bool is turned into text with ToString, giving "True" or "False".
        /// </summary>
        public IRunCalamariCommandBuilder WithVariable(string name, bool value, bool isSensitive = false)
        {
            return WithVariable(name, value.ToString(), false);
        }

        /// <summary>
        /// Nothing runs until this call, which passes the flavour, tool command, collected lists
        /// and target manifest to the executor and returns its result.
        /// </summary>
        public IActionHandlerResult Execute()
        {
            return executor.ExecuteCalamari(flavour, toolCommand, arguments, files, tools, extraVariables, targetManifest);
        }
    }
}
