/*
 * Instance-level feature toggle, defaulting to true, for storing KLOS manifests in the database.
 * Its constructor hands the source to the InstanceFeatureToggle base, and unlike the OIDC toggle
 * it defines no Slug override.
 */
using NodaTime;
using NodaTime.Extensions;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Kubernetes
{
    /// <summary>
    /// Feature toggle for StoreKLOSManifestsInTheDatabase.
    /// </summary>
    public class StoreKLOSManifestsInTheDatabaseFeatureToggle : InstanceFeatureToggle
    {
        public StoreKLOSManifestsInTheDatabaseFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
        {
        }

        public override string Owner => "Modern Deployments Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ3(2025);
        public override bool DefaultValue => true;
    }
}
