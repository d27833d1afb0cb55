/*
 * Defines the "execute-helm-upgrade-command-via-shell-script" feature toggle, resolved through the
 * source given to the base class, with an owner and a removal deadline. It overrides no default
 * value, so the base class supplies it.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Infrastructure.FeatureToggles
{
    public class ExecuteHelmUpgradeCommandViaShellScriptFeatureToggle : OctopusFeatureToggle
    {
        public ExecuteHelmUpgradeCommandViaShellScriptFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
        {
        }

        public override string Slug => "execute-helm-upgrade-command-via-shell-script";
        public override string Owner => "Modern Deployments Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2025);
    }
}
