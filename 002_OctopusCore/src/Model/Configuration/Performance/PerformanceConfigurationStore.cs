/*
 * Reads and writes the dashboard render mode on the single performance document. It uses the base
 * store's GetProperty and SetProperty, which take a lambda that selects or assigns the property.
 * The Id override binds the store to that document's singleton id.
 */
using Octopus.Core.Resources;
using Octopus.Data.Storage.Configuration;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using JetBrains.Annotations;

namespace Octopus.Core.Model.Configuration.Performance
{
    public class PerformanceConfigurationStore : ConfigurationDocumentStore<PerformanceConfiguration>, IPerformanceConfigurationStore
    {
        public PerformanceConfigurationStore(IConfigurationStore configurationStore) : base(configurationStore)
        {
        }

        public override string Id => PerformanceConfiguration.SingletonId;

        [UsedImplicitly]
        public DashboardRenderMode GetDashboardRenderMode()
        {
            return GetProperty(static doc => doc.DefaultDashboardRenderMode);
        }

        public void ChangeDashboardRenderMode(DashboardRenderMode dashboardRenderMode)
        {
            // The lambda captures the argument and assigns it to the document that SetProperty
            // supplies.
            SetProperty(doc => doc.DefaultDashboardRenderMode = dashboardRenderMode);
        }
    }
}
