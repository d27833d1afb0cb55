/*
 * Holds the singleton experiences configuration document. Its settings live in a nested JSON
 * column object, exposed through NotMapped properties that read and write it.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Configuration;
using Octopus.Data.Model.Equatable;

namespace Octopus.Core.Model.Experiences
{
    [DisplayName("Experiences Configuration")]
    public partial class ExperiencesConfiguration : ConfigurationDocument
    {
        public const string SingletonId = "experiences";

        /// <summary>
        /// Created inline, so Enabled works on a new instance before any stored data is loaded.
        /// </summary>
        private JsonColumn Json { get; set; } = new JsonColumn();

        public ExperiencesConfiguration() : base(SingletonId) { }

        [NotMapped]
        public bool Enabled
        {
            get => Json.Enabled;
            set => Json.Enabled = value;
        }

        [GenerateIDeepCloneable]
        [GenerateIEquatable]
        internal partial class JsonColumn
        {
            /// <summary>
            /// Defaults to true, so a new document has experiences enabled.
            /// </summary>
            public bool Enabled { get; set; } = true;
        }
    }
}
