/*
 * Holds the single machines settings document under the fixed id "machines". Its
 * AllowSha1Certificates setting is not a column of its own; it reads and writes the nested
 * JsonData object that is stored as JSON.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Configuration;

namespace Octopus.Core.Model.Machines
{
    public partial class MachinesConfiguration : ConfigurationDocument
    {
        public const string SingletonId = "machines";
        public MachinesConfiguration() : base(SingletonId)
        {
        }

        [NotMapped]
        public bool AllowSha1Certificates
        {
            get => Json.AllowSha1Certificates;
            set => Json.AllowSha1Certificates = value;
        }

        JsonData Json { get; set; } = new();

        [GenerateIDeepCloneable]
        public partial class JsonData
        {
            /// <summary>
            /// A new document allows SHA-1 certificates until this is set to false.
            /// </summary>
            public bool AllowSha1Certificates { get; set; } = true;
        }
    }
}
