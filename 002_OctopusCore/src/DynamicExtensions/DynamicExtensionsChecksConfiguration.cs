/*
 * A singleton configuration document under a fixed id that holds an enabled flag and an optional
 * base URL. Both public properties read and write a private JsonData instance, which is what gets
 * persisted. The NotMapped attributes keep the public properties from being mapped on their own.
 */
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Configuration;
using Octopus.Data.Model.Equatable;

namespace Octopus.Core.DynamicExtensions
{
    public partial class DynamicExtensionsChecksConfiguration : ConfigurationDocument
    {
        /// <summary>
        /// Passed to the base constructor as the document id, and the store's Id returns the same
        /// value, so both refer to one record.
        /// </summary>
        public static string SingletonId = "dynamic-extensions-checks";

        [GenerateIDeepCloneable]
        [GenerateIEquatable]
        public sealed partial class JsonData
        {
            /// <summary>
            /// Defaults to true, so a document that was never saved reports the checks as enabled.
            /// </summary>
            public bool IsEnabled { get; set; } = true;
            public string? ConfigurationBaseUrl { get; set; }
        }

        JsonData Json { get; } = new();
        
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]        
        public bool IsEnabled { get => Json.IsEnabled; set => Json.IsEnabled = value; }

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]        
        public string ConfigurationBaseUrl { get => Json.ConfigurationBaseUrl; set => Json.ConfigurationBaseUrl = value; }

        public DynamicExtensionsChecksConfiguration() : base(SingletonId)
        {
        }
    }
}
