/*
 * Feature toggle identified by its slug and enabled by default. Resolve awaits the toggle's
 * current state and wraps it in the Resolved tiny type, so the answer can be passed on as a
 * distinct typed value rather than a bare bool.
 */
using Octopus.FeatureToggles;
using System.Threading;
using System.Threading.Tasks;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.ToolExtraction
{
    public class UseStagingDirectoriesForBashToolInstallationFeatureToggle(IOctopusFeatureToggleSource source) : OctopusFeatureToggle(source)
    {
        public sealed class Resolved(bool value) : Octopus.TinyTypes.TinyType<bool>(value);

        public override string Slug => "use-staging-directories-for-bash-tool-installation";
        public override string Owner => "Executions Foundations Team";
        public override NodaTime.Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2026);
        public override bool DefaultValue => true;

        public async Task<Resolved> Resolve(CancellationToken cancellationToken) => new Resolved(await IsEnabled(cancellationToken));
    }

}
