/*
 * Reads three feature toggles and packs their states into one immutable value whose Enabled flag
 * is true when at least one of them is on. The provider awaits each toggle in turn, so the three
 * checks run one after another rather than at the same time, and all of them use the same
 * cancellation token.
 */
using Octopus.Core.Features.CompliancePolicies;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Features.ProjectTemplates;

namespace Octopus.Core.Features.PlatformHub;

public class PlatformHubFeatureTogglesProvider
{
    private readonly BlueprintsFeatureToggle blueprintsFeatureToggle;
    private readonly ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle;
    private readonly CompliancePoliciesFeatureToggle compliancePoliciesFeatureToggle;

    public PlatformHubFeatureTogglesProvider(BlueprintsFeatureToggle blueprintsFeatureToggle, ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle,
        CompliancePoliciesFeatureToggle compliancePoliciesFeatureToggle)
    {
        this.blueprintsFeatureToggle = blueprintsFeatureToggle;
        this.projectTemplatesFeatureToggle = projectTemplatesFeatureToggle;
        this.compliancePoliciesFeatureToggle = compliancePoliciesFeatureToggle;
    }

    public async Task<PlatformHubFeatureToggles> Get(CancellationToken cancellationToken)
    {
        // Arguments go in by position: the blueprints toggle fills processTemplatesEnabled, so
        // ProcessTemplates reflects that toggle.
        return new PlatformHubFeatureToggles(
            await blueprintsFeatureToggle.IsEnabled(cancellationToken),
            await projectTemplatesFeatureToggle.IsEnabled(cancellationToken),
            await compliancePoliciesFeatureToggle.IsEnabled(cancellationToken));
    }
}

public class PlatformHubFeatureToggles
{
    public bool Enabled { get; }

    public bool ProcessTemplates { get; }

    public bool ProjectTemplates { get; }

    public bool CompliancePolicies { get; }

    public PlatformHubFeatureToggles(bool processTemplatesEnabled, bool projectTemplatesEnabled, bool compliancePoliciesEnabled)
    {
        ProcessTemplates = processTemplatesEnabled;
        ProjectTemplates = projectTemplatesEnabled;
        CompliancePolicies = compliancePoliciesEnabled;
        // Derived once at construction. For example, false, true, false gives Enabled true; only
        // all three false gives false.
        Enabled = ProcessTemplates || ProjectTemplates || CompliancePolicies;
    }
}
