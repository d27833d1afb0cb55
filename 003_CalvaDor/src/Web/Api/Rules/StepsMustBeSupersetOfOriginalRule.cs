/*
 * Stops a release that already has deployments from moving to a channel that would drop steps it
 * used to run. Before mapping, the model still holds the stored channel and the resource holds the
 * requested one. The check runs only if the channel changes and at least one deployment references
 * the release. It then lists the enabled actions in the release's process snapshot that belong to
 * the old channel but not the new one. If any are found, their names go into a bad-request veto.
 */
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class StepsMustBeSupersetOfOriginalRule : PersistenceRule<Release, ReleaseResource>
    {
        /// <summary>
        /// `{0}` is the resource's version. `{1}` is the backtick-quoted step names joined with ",
        /// ".
        /// </summary>
        private const string ErrorMessage = "The release `{0}` currently contains deployments with step(s) {1} that would be skipped due the updated channel. Please select a different channel or delete and recreate this release.";
        public override string Description => "Checks that a modified channel will not result in steps being skipped that previously ran.";

        public IRelationalTransaction Transaction { get; set; }
        
        protected override void BeforeMap(Release model, ReleaseResource resource, ISpecialRuleContext context)
        {
            // The cheap in-memory comparison runs before the database count, so releases that keep
            // their channel cost no query.
            if (!IsChannelUpdated(model, resource)) return;
            if (!IsDeployed(model)) return;

            var obseleteActionNames = GetObseleteActionNames(model, resource);

            if (!obseleteActionNames.Any()) return;
            
            context.VetoResponse = ErrorResponse.BadRequest(new[]
            {
                string.Format(
                    ErrorMessage,
                    resource.Version,
                    string.Join(", ", obseleteActionNames)),
            });
        }

        /// <summary>
        /// An action whose channel list lacks the old channel id is never reported. If the action
        /// is in the old channel but not the new one, it is reported.
        /// </summary>
        private List<string> GetObseleteActionNames(Release model, ReleaseResource resource)
        {
            return Transaction
                .Load<DeploymentProcess>(model.ProjectDeploymentProcessSnapshotId)
                .AllEnabledActions
                .Where(action => action.Channels.Contains(model.ChannelId) && !action.Channels.Contains(resource.ChannelId))
                .Select(step => "`" + step.Name + "`")
                .ToList();
        }

        /// <summary>
        /// True when one or more deployment rows carry this release's id.
        /// </summary>
        private bool IsDeployed(Release model)
        {
            return
                Transaction
                    .Query<Deployment>()
                    .Where("[ReleaseId] = @releaseId")
                    .Parameter("releaseId", model.Id)
                    .Count() > 0;
        }

        private bool IsChannelUpdated(Release model, ReleaseResource resource)
        {
            return model.ChannelId != resource.ChannelId;
        }
    }
}
