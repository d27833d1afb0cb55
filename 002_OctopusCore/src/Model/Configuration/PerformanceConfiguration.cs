using Octopus.Data.Model;
using Octopus.Core.Resources;

namespace Octopus.Core.Model.Configuration
{
    /// <summary>
    /// A wrapper to apply some grouping to the public dashboard render mode setting
    /// </summary>
    public class PerformanceConfiguration : IDocument, INamed
    {
        /// <summary>
        /// Every instance gets this fixed Id, so only one performance configuration record exists.
        /// </summary>
        public const string SingletonId = "performance";
        public string Id { get; set; }

        public string Name => "Performance Configuration";

        public PerformanceConfiguration()
        {
            Id = SingletonId;
        }

        public DashboardRenderMode DefaultDashboardRenderMode { get; set; }
    }
}
