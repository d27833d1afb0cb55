/*
 * Models one community step template as it arrives in the library's JSON response. Version bounds
 * are read through a version converter, and CanRunOn checks them against a given server version.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.HostServices.Model;
using Octopus.Versioning;

namespace CalvaDor.Orchestration.ServerTasks.SynchronizeCommunityActionTemplates.Json
{
    public class CommunityActionTemplateElement
    {
        /// <summary>
        /// Packages starts as an empty list, so it is non-null when the JSON has no packages
        /// property. Parameters and Properties get no such default.
        /// </summary>
        public CommunityActionTemplateElement()
        {
            Packages = new List<PackageReference>();
        }

        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string ActionType { get; set; }
        public int Version { get; set; }
        public Dictionary<string, string> Properties { get; set; }
        public List<ParameterElement> Parameters { get; set; }
        public List<PackageReference> Packages { get; set; }

        public string Author { get; set; }
        public string HistoryUrl { get; set; }

        public string Website { get; set; }
        public string Category { get; set; }

        public string Logo { get; set; }

        /// <summary>
        /// The converter turns the JSON value into an IVersion, which CanRunOn then uses for
        /// comparison.
        /// </summary>
        [JsonConverter(typeof(OctopusVersionConverter))]
        public IVersion? MaximumServerVersion { get; set; }
        
        [JsonConverter(typeof(OctopusVersionConverter))]
        public IVersion? MinimumServerVersion { get; set; }

        /// <summary>
        /// An alias of ActionType that is excluded from serialization, so it never shows up as its
        /// own JSON property.
        /// </summary>
        [JsonIgnore] public string StepPackageId => ActionType;
        /// <summary>
        /// With DefaultValueHandling.Ignore, a null value is left out when serialized and does not
        /// overwrite anything when deserialized.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string? StepPackageVersion { get; set; }
        
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public StepPackageInputs? Inputs { get; set; }

        /// <summary>
        /// Both bounds are inclusive, and a null bound places no limit on that side. Example: with
        /// min 2021.1, max 2022.3 and server 2022.3, the max comparison is 0, which is &gt;= 0, and
        /// the min comparison is negative, which is &lt;= 0, so the result is true. With server
        /// 2023.1, the max comparison is negative and the result is false.
        /// </summary>
        public bool CanRunOn(IVersion serverVersion)
        {
            return (MaximumServerVersion == null || MaximumServerVersion.CompareTo(serverVersion) >= 0)
                && (MinimumServerVersion == null || MinimumServerVersion.CompareTo(serverVersion) <= 0);
        }
    }
}
