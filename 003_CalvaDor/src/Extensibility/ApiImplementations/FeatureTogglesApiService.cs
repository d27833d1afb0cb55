/*
 * Tells extensions whether CalamariAzureWebAppNetCoreFeatureToggle is enabled, and answers
 * synchronously.
 */
using System.Threading;
using System;
using CalvaDor.Extensibility.HostServices.FeatureToggles;
using CalvaDor.Orchestration.ServerTasks.Deploy.DeploymentPackage;

namespace CalvaDor.Extensibility.ApiImplementations
{
    public class FeatureTogglesApiService : IFeatureTogglesApiService, IExtensionApiImplementation
    {
        private readonly Func<CalamariAzureWebAppNetCoreFeatureToggle> calamariAzureWebAppNetCoreFeatureToggle;

        public FeatureTogglesApiService(Func<CalamariAzureWebAppNetCoreFeatureToggle> calamariAzureWebAppNetCoreFeatureToggle)
            => this.calamariAzureWebAppNetCoreFeatureToggle = calamariAzureWebAppNetCoreFeatureToggle;

        /// <summary>
        /// Invokes the toggle factory on each call and blocks on IsEnabled with no cancellation, so
        /// the calling thread waits until the check completes.
        /// </summary>
        public bool IsCalamariAzureWebAppNetCoreFeatureToggleEnabled()
            => calamariAzureWebAppNetCoreFeatureToggle().IsEnabled(CancellationToken.None).GetAwaiter().GetResult();
    }
}
