/*
 * Shared base for per-project route sets. It adds common project routes and passes itself to each
 * child route struct, so every child builds on the same project id and the same git-ref choice.
 */
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Routes.Api
{
    public abstract class ProjectRoutesForProject : ProjectScopedRoutes
    {
        protected ProjectRoutesForProject(RouteBuilder routeBuilder, ProjectPath projectPath) : base(routeBuilder, projectPath)
        {
        }
        /// <summary>
        /// Get passes an empty template to Route, which gives the project's own base path. That
        /// path includes the git ref when one was supplied.
        /// </summary>
        public string Get => Route("");
        /// <summary>
        /// Logo, Metadata, GitConnectivityCheck and Progression use BareProjectRoute, so they never
        /// include a git ref. GetSummary uses Route and does include it.
        /// </summary>
        public string Logo => BareProjectRoute("logo{?cb}");
        public string Metadata => BareProjectRoute("metadata");
        public string GetSummary => Route("summary");
        public string GitConnectivityCheck => BareProjectRoute("git/connectivity-test");
        public string Progression => BareProjectRoute("progression{?releaseHistoryCount}");
        /// <summary>
        /// Each child property returns a new struct on every access, holding a reference to this
        /// instance. The shown child structs keep no other state.
        /// </summary>
        public ProjectScopedChannelRoutes Channels => new ProjectScopedChannelRoutes(this);
        public DeploymentProcessRoutesForProject DeploymentProcess => new DeploymentProcessRoutesForProject(this);
        public DeploymentSettingsRoutesForProject DeploymentSettings => new DeploymentSettingsRoutesForProject(this);
        public ProjectTriggerRoutesForProject Triggers => new ProjectTriggerRoutesForProject(this);
        public ScheduledTriggerRoutesForProject ScheduledTriggers => new ScheduledTriggerRoutesForProject(this);
        public ReleaseRoutesForProject Releases => new ReleaseRoutesForProject(this);
        public RunbookRoutesForProject Runbooks => new RunbookRoutesForProject(this);
        public RunbookProcessRoutesForProject RunbookProcesses => new RunbookProcessRoutesForProject(this);
        public RunbookSnapshotRoutesForProject RunbookSnapshots => new RunbookSnapshotRoutesForProject(this);
        public RunbookRunRoutesForProject RunbookRuns => new RunbookRunRoutesForProject(this);
        public VariableRoutesForProject Variables => new VariableRoutesForProject(this);
        public InsightsRoutesForProject Insights => new InsightsRoutesForProject(this);
    }
}
