/*
 * A singleton configuration document that holds a string-to-string options dictionary. It is
 * persisted through a private JsonData instance, which the public Options property reads and
 * writes.
 */
using System.Collections.Generic;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Configuration;

namespace Octopus.Core.DynamicExtensions
{
    public class DynamicExtensionsFeaturesConfiguration : ConfigurationDocument
    {
        public static string SingletonId = "dynamic-extensions-features";

        public sealed class JsonData : IDeepCloneable<JsonData>
        {
            public Dictionary<string, string> Options { get; set; } = new();

            /// <summary>
            /// The clone gets its own dictionary, so adding or removing its entries does not change
            /// the original. The keys and values are strings, which are immutable, so copying them
            /// is enough.
            /// </summary>
            public JsonData DeepClone()
            {
                return new JsonData
                {
                    Options = new Dictionary<string, string>(Options)
                };
            }
        }

        JsonData Json { get; } = new();

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]        
        public Dictionary<string, string> Options { get => Json.Options; set => Json.Options = value; }

        public DynamicExtensionsFeaturesConfiguration() : base(SingletonId)
        {
        }
    }
}
