/*
 * Holds the performance configuration in a single document, whose one editable setting is the
 * default dashboard render mode. That setting lives in the nested JsonData object, and the
 * property getter and setter forward straight to it. The entity mapping stores JsonData through
 * the supplied JSON converter and comparer. Name also comes from JsonData, where it is always the
 * class name.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Configuration;
using Octopus.Data.Model.Equatable;
using JetBrains.Annotations;

namespace Octopus.Core.Model.Configuration.Performance
{
    public partial class PerformanceConfiguration : ConfigurationDocument, INamed
    {
        public const string SingletonId = "performance";
        JsonData Json { get; } = new();

        public PerformanceConfiguration() : base(SingletonId)
        {
        }

        /// <summary>
        /// There is no user-modified flag or default logic here. A read returns whatever JsonData
        /// holds, which is the enum's default value on a newly constructed document.
        /// </summary>
        [NotMapped]
        [UsedImplicitly]
        public DashboardRenderMode DefaultDashboardRenderMode
        {
            get => Json.DefaultDashboardRenderMode;
            set => Json.DefaultDashboardRenderMode = value;
        }

        /// <summary>
        /// Read-only, and always the text "PerformanceConfiguration".
        /// </summary>
        [NotMapped]
        public string Name => Json.Name;

        [GenerateIDeepCloneable]
        [GenerateIEquatable]
        public sealed partial class JsonData
        {
            // WARNING: Name is used to identify the configuration type as JSON ONLY! Changing this will break round-tripping between server tasks.
            public string Name => nameof(PerformanceConfiguration);
            public DashboardRenderMode DefaultDashboardRenderMode { get; set; }
        }
    }
    
    /// <summary>
    /// Reuses the base configuration mapping, with a JSON converter and comparer so EF Core can
    /// store JsonData and detect changes inside it.
    /// </summary>
    internal class PerformanceConfigurationEntityTypeConfiguration : ConfigurationEntityTypeConfiguration<PerformanceConfiguration, PerformanceConfiguration.JsonData>
    {
        public PerformanceConfigurationEntityTypeConfiguration(JsonValueConverter<PerformanceConfiguration.JsonData> converter, JsonValueComparer<PerformanceConfiguration.JsonData> comparer) : base(converter, comparer)
        {
        }
    }
}
