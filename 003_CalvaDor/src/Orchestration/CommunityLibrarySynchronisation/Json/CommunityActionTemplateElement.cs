/*
 * Holds a community step template and its parameters as deserialized from JSON, plus a check of
 * whether the template accepts a given server version.
 */
using System;
using System.Collections.Generic;
using Octopus.Versioning.Semver;

namespace CalvaDor.Orchestration.CommunityLibrarySynchronisation.Json
{
    class CommunityActionTemplateElement
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string ActionType { get; set; }
        public int Version { get; set; }

        public Dictionary<string, string> Properties { get; set; }
        public List<ParameterElement> Parameters { get; set; }
        public string Author { get; set; }
        public string HistoryUrl { get; set; }
        public string Website { get; set; }
        public string Category { get; set; }
        public string Logo { get; set; }

        public SemanticVersion MaximumServerVersion { get; set; }
        public SemanticVersion MinimumServerVersion { get; set; }

        /// <summary>
        /// A null bound is open and both bounds are inclusive. Example: with minimum 2.0.0 and no
        /// maximum, server 3.1.0 passes and 1.9.0 fails. With maximum 3.0.0, server 3.0.0 still
        /// passes.
        /// </summary>
        public bool CanRunOn(SemanticVersion serverVersion)
        {
            return (MaximumServerVersion == null || MaximumServerVersion >= serverVersion)
                   && (MinimumServerVersion == null || MinimumServerVersion <= serverVersion);
        }
    }

    /// <summary>
    /// One template parameter; its DisplaySettings may be null in the JSON, and the mapping code
    /// replaces null with an empty dictionary.
    /// </summary>
    class ParameterElement
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public string HelpText { get; set; }
        public string DefaultValue { get; set; }
        public Dictionary<string, string> DisplaySettings { get; set; }
    }
}
