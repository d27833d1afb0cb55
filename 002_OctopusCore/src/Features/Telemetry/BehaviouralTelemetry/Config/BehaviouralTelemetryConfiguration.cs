/*
 * Defines the singleton configuration document keyed "behavioural-telemetry". It keeps the
 * telemetry endpoint inside a nested JsonData object, whose cloning and equality are generated
 * from attributes.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Configuration;
using Octopus.Data.Model.Equatable;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Config
{
    public partial class BehaviouralTelemetryConfiguration : ConfigurationDocument
    {
        public const string SingletonId = "behavioural-telemetry";
        public const string WellKnownEndpoint = "https://telemetry.analytics.example/api/ProcessEvent";
        public BehaviouralTelemetryConfiguration() : base(SingletonId)
        {
        }

        /// <summary>
        /// Created together with the document, so the Endpoint accessors never dereference null.
        /// </summary>
        JsonData Json { get; } = new();

        /// <summary>
        /// Not a mapped column; reads and writes go straight through to the Endpoint field in the
        /// JSON data.
        /// </summary>
        [NotMapped]
        public string Endpoint
        {
            get => Json.Endpoint;
            set => Json.Endpoint = value;
        }

        [GenerateIDeepCloneable]
        [GenerateIEquatable]
        public sealed partial class JsonData
        {
            public string Endpoint { get; set; }
        }
    }
}
