using System;
using Newtonsoft.Json;
using Octopus.Core.Security.MasterKey;

namespace Octopus.Migrator.ExportProcess
{
    /// <summary>
    /// Immutable settings for one export run. The directory must not be blank, and the encryption
    /// and JSON settings must not be null.
    /// </summary>
    public class ExporterConfiguration
    {
        public readonly string Directory;
        public readonly IMasterKeyEncryption Encryption;
        public readonly JsonSerializerSettings JsonSettings;
        public readonly bool IncludeTaskLogs;
        public readonly bool CleanDirectory;
        public readonly InlineScriptBehaviour InlineScriptHandling;

        /// <summary>
        /// How the inline scripts of deployment processes are exported; the name is given on the
        /// command line as --inline-scripts.
        /// </summary>
        public enum InlineScriptBehaviour
        {
            /// <summary>
            /// Every script body and custom script held in a step's properties is also written as
            /// its own file beside the project.
            /// </summary>
            CreateAllPersistedScriptsInRepository,
        }

        /// <summary>
        /// Both flags default to off. By default existing files in the directory are kept and task
        /// logs are not copied.
        /// </summary>
        public ExporterConfiguration(string directory, IMasterKeyEncryption encryption, JsonSerializerSettings jsonSerializerSettings, bool includeTaskLogs = false, bool cleanDirectory = false)
        {
            if (string.IsNullOrWhiteSpace(directory))
            {
                throw new ArgumentException(string.Format("The parameter '{0}' cannot be empty.", "directory"), "directory");
            }
            Directory = directory;
            Encryption = encryption ?? throw new ArgumentNullException("encryption");
            JsonSettings = jsonSerializerSettings ?? throw new ArgumentNullException("jsonSerializerSettings");

            CleanDirectory = cleanDirectory;
            IncludeTaskLogs = includeTaskLogs;
        }

        public ExporterConfiguration(string directory, IMasterKeyEncryption encryption, JsonSerializerSettings jsonSerializerSettings, bool includeTaskLogs, bool cleanDirectory, InlineScriptBehaviour inlineScriptHandling)
            : this(directory, encryption, jsonSerializerSettings, includeTaskLogs, cleanDirectory)
        {
            InlineScriptHandling = inlineScriptHandling;
        }

        /// <summary>
        /// One setting a line, for the log; the password and its encryption are left out.
        /// </summary>
        public override string ToString()
        {
            return string.Join(Environment.NewLine,
                $"  Directory: {Directory}",
                $"  Clean directory: {CleanDirectory}",
                $"  Include task logs: {IncludeTaskLogs}",
                $"  Inline scripts: {InlineScriptHandling}");
        }
    }
}
