/*
 * Stores the maintenance-mode flag in a singleton configuration document whose id is
 * "maintenance". The flag lives in a JsonColumn object rather than in a mapped column.
 * IsInMaintenanceMode reads and writes through that object, and JsonColumn.DeepClone copies it.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Octopus.Data.Model.Configuration;
using Octopus.Data.Model.Cloning;

namespace Octopus.Core.Model.Maintenance
{
    public class MaintenanceConfiguration : ConfigurationDocument
    {
        public static string SingletonId = "maintenance";

        public MaintenanceConfiguration() : base(SingletonId)
        {
        }

        private JsonColumn Json { get; set; } = new();

        /// <summary>
        /// NotMapped because the value is stored inside Json rather than in its own column.
        /// </summary>
        [NotMapped]
        public bool IsInMaintenanceMode
        {
            get => Json.IsInMaintenanceMode;
            set => Json.IsInMaintenanceMode = value;
        }

        public class JsonColumn : IDeepCloneable<JsonColumn>
        {
            public bool IsInMaintenanceMode { get; set; }

            public JsonColumn DeepClone() => new()
            {
                IsInMaintenanceMode = IsInMaintenanceMode
            };
        }
    }
}
