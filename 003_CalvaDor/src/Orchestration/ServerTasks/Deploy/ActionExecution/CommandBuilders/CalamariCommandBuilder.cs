/*
 * Collects, through chained calls, everything needed to launch one Calamari run on a target. The
 * flavour and tool command are fixed at construction; arguments, data files, deployment tools,
 * extra variables, isolation mutex settings and a platform constraint are added afterwards. Each
 * With... method appends to or overwrites builder state and returns the same instance, so calls
 * can come in any order before Build. Build packages that state into a CalamariCommand, and
 * Describe renders the same state as text for logging. Accept lets a visitor dispatch on this
 * builder type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;
using Octopus.Shared.Util;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ScriptFileSpec;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.FileNamers;
using Octopus.Tentacle.Contracts;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.CommandBuilders
{
    internal class CalamariCommandBuilder : ICalamariCommandBuilder
    {
        private readonly IFileNamer fileNamer;
        private readonly CalamariFlavour flavour;
        private readonly string toolCommand;
        private readonly TargetManifest targetManifest;
        private readonly IScriptFileResolver scriptFileResolver;
        private readonly string? stagedPackagePath;
        private readonly List<Argument> arguments = new();
        /// <summary>
        /// Holds data file specs as added; Describe and CalamariCommandExecutor turn them into
        /// concrete files through the script file resolver.
        /// </summary>
        private readonly List<IScriptFileSpec> files = new();
        private readonly List<IDeploymentTool> tools = new();
        private readonly VariableCollection extraVariables = new();
        /// <summary>
        /// Null means no timeout was set, and Describe then prints "(not specified)".
        /// </summary>
        private TimeSpan? isolationMutexTimeout;
        /// <summary>
        /// Used as the mutex name unless WithIsolationName replaces it.
        /// </summary>
        private string isolationMutexName = "RunningScript";
        /// <summary>
        /// Starts as no constraint; WithPlatformConstraint replaces it, and the last call wins.
        /// </summary>
        private CalamariPlatformConstraint calamariPlatformConstraint = new CalamariNoPlatformConstraint();
        
        // if null, action container details will not be used
        private ActionContainerDetails? actionContainerDetails;

        public CalamariCommandBuilder(CalamariFlavour flavour,
            string toolCommand,
            IFileNamer fileNamer,
            TargetManifest targetManifest,
            IScriptFileResolver scriptFileResolver,
            string? stagedPackagePath,
            ActionContainerDetails actionContainerDetails)
        {
            this.fileNamer = fileNamer;
            this.flavour = flavour;
            this.toolCommand = toolCommand;
            this.targetManifest = targetManifest;
            this.scriptFileResolver = scriptFileResolver;
            this.stagedPackagePath = stagedPackagePath;
            this.actionContainerDetails = actionContainerDetails;
        }

        /// <summary>
        /// Adds a "package" argument pointing at the staged package path. Throws when the builder
        /// was constructed without a staged package, so call it only for actions that staged one.
        /// </summary>
        public ICalamariCommandBuilder WithStagedPackageArgument()
        {
            if (this.stagedPackagePath == null)
                throw new Exception("No package has been staged");

            return WithArgument("package", this.stagedPackagePath);
        }

        /// <summary>
        /// Adds a flag-style argument with no value. Arguments keep insertion order, and duplicates
        /// are kept.
        /// </summary>
        public ICalamariCommandBuilder WithArgument(string name)
        {
            arguments.Add(new(name));
            return this;
        }

        public ICalamariCommandBuilder WithArgument(string name, string value)
        {
            arguments.Add(new(name, value));
            return this;
        }

        /// <summary>
        /// Encodes the text as UTF-8 with a byte order mark and delegates to the byte overload.
        /// WithDataFileNoBom encodes the same text without the mark.
        /// </summary>
        public ICalamariCommandBuilder WithDataFile(string fileContents, string? fileName = null)
        {
            return WithDataFile(fileContents.EncodeInUtf8Bom(), fileName);
        }

        public ICalamariCommandBuilder WithDataFileNoBom(string fileContents, string? fileName = null)
        {
            return WithDataFile(fileContents.EncodeInUtf8NoBom(), fileName);
        }

        /// <summary>
        /// Queues a file whose contents come from the given Stream rather than a byte array. The
        /// optional progress callback is handed to the StreamingScriptFile.
        /// </summary>
        public ICalamariCommandBuilder WithDataStream_DangerousInResilientPipeline(Stream fileContents, string? fileName = null, Action<int>? progress = null)
        {
            var filePath = fileNamer.GetDataFileName(fileName);
            files.Add(new StreamingScriptFile(filePath, fileContents, progress));
            return this;
        }

        /// <summary>
        /// The file namer turns the optional name into the path under which the file is recorded.
        /// </summary>
        public ICalamariCommandBuilder WithDataFile(byte[] fileContents, string? fileName = null)
        {
            var filePath = fileNamer.GetDataFileName(fileName);
            files.Add(ScriptFileWithContent.Create(filePath, fileContents));
            return this;
        }

        public ICalamariCommandBuilder WithDataFileAsArgument(string argumentName, string fileContents, string? fileName = null)
        {
            return WithDataFileAsArgument(argumentName, fileContents.EncodeInUtf8Bom(), fileName);
        }

        /// <summary>
        /// Names the file once and uses that one path both as the argument value and as the file's
        /// path. This keeps the argument Calamari receives pointing at the file that is sent with
        /// it.
        /// </summary>
        public ICalamariCommandBuilder WithDataFileAsArgument(string argumentName, byte[] fileContents, string? fileName = null)
        {
            var filePath = fileNamer.GetDataFileName(fileName);
            WithArgument(argumentName, filePath);
            files.Add(ScriptFileWithContent.Create(filePath, fileContents));
            return this;
        }

        public ICalamariCommandBuilder WithTool(IDeploymentTool tool)
        {
            tools.Add(tool);
            return this;
        }

        /// <summary>
        /// Adds the variable to the extra variables shipped with the command. Sensitive values
        /// appear as ******** in Describe.
        /// </summary>
        public ICalamariCommandBuilder WithVariable(string name, string value, bool isSensitive = false)
        {
            extraVariables.Add(name, value, isSensitive);
            return this;
        }

        public ICalamariCommandBuilder WithVariable(string name, bool value, bool isSensitive = false)
        {
            return WithVariable(name, value.ToString(), false);
        }

        /// <summary>
        /// Stored as-is for Build; a later call overwrites it.
        /// </summary>
        public ICalamariCommandBuilder WithIsolationTimeout(TimeSpan mutexTimeout)
        {
            this.isolationMutexTimeout = mutexTimeout;
            return this;
        }
        
        public ICalamariCommandBuilder WithIsolationName(string name)
        {
            this.isolationMutexName = name;
            return this;
        }

        /// <summary>
        /// Builds a multi-line summary for logs. Files are resolved through the script file
        /// resolver first, so the byte counts come from the resolved contents. Sensitive extra
        /// variables show ******** instead of their value.
        /// </summary>
        public string Describe()
        {
            var result = new StringBuilder();
            
            result.AppendLine("Executing Calamari");
            result.AppendLine("  flavour: " + flavour.Id);
            result.AppendLine("  tool command: " + toolCommand);
            DescribeCollection(result, "arguments", arguments, arg => arg.Name + " = " + arg.Value);
            DescribeCollection(result, "files", scriptFileResolver.Resolve(files.ToArray()), file => $"{file.Name} ({file.Contents.Length} bytes)");
            DescribeCollection(result, "tools", tools, tool => tool.ToolId ?? "");
            DescribeCollection(result, "extra variables", extraVariables, extraVar => extraVar.Name + " = " + (extraVar.IsSensitive ? "********" : extraVar.Value));
            result.AppendLine($"  isolation mutex timeout: {(isolationMutexTimeout.HasValue ? $"{isolationMutexTimeout}ms" : "(not specified)")}");
            return result.ToString();
        }

        /// <summary>
        /// Writes a heading line, then "(none)" for an empty collection, otherwise one indented
        /// line per item produced by the formatter.
        /// </summary>
        void DescribeCollection<T>(StringBuilder result, string fieldName, ICollection<T> list, Func<T, string> formatter)
        {
            result.AppendLine("  " + fieldName + ":");
            if (list.None())
            {
                result.AppendLine("   (none)");
            }
            foreach (var item in list)
            {
                result.AppendLine($"    {formatter(item)}");
            }
        }

        /// <summary>
        /// A new BuiltTargetManifest is made from the target manifest's variable collection and
        /// encryption key. The final argument is true when container details were never given or
        /// were cleared, and the executor reads it as the instruction to drop its own container
        /// details.
        /// </summary>
        public CalamariCommand Build()
        {
            return new CalamariCommand(flavour, toolCommand, arguments, tools, calamariPlatformConstraint, files,
                new BuiltTargetManifest(targetManifest.VariableCollection, targetManifest.EncryptionKey),
                extraVariables, isolationMutexTimeout, isolationMutexName, actionContainerDetails == null);
        }

        public ICalamariCommandBuilder WithIsolation(ExecutionIsolation executionIsolation)
        {
            WithVariable(SpecialVariables.BypassDeploymentMutex, (executionIsolation != default(ExecutionIsolation)).ToString());
            return this;
        }

        public ICalamariCommandBuilder WithPlatformConstraint(CalamariPlatformConstraint constraint)
        {
            this.calamariPlatformConstraint = constraint;
            return this;
        }

        /// <summary>
        /// Clears the container details so that Build reports them as ignored. Nothing on this
        /// builder sets them again.
        /// </summary>
        public ICalamariCommandBuilder ForceIgnoreActionContainerDetails()
        {
            actionContainerDetails = null;
            return this;
        }

        /// <summary>
        /// Double dispatch: the visitor's overload for this builder type is the one called.
        /// </summary>
        public void Accept(IActionCommandVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
