/*
 * Adds a notice to a project's Git compatibility response when the project has runbooks, unless
 * the Git runbooks migration toggle is on. CheckCompatibility asks the toggle first and returns
 * early when it is enabled, so no query runs then. Otherwise it counts the project's rows in the
 * Runbook table with one parameterised scalar query. A count above zero adds a notice saying
 * runbooks will stay as they are. This rule never blocks conversion, because it only adds to
 * Notices.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Git;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Shared.Links;

namespace Octopus.Core.Persistence.Git.Compatibility
{
    public class ProjectContainsRunbooksVersionControlCompatibilityRule : IProjectVersionControlCompatibilityRule
    {
        readonly IOctopusQueryExecutor queryExecutor;
        readonly GitRunbooksMigrationFeatureToggle gitRunbooksMigrationFeatureToggle;

        public ProjectContainsRunbooksVersionControlCompatibilityRule(
            IOctopusQueryExecutor queryExecutor,
            GitRunbooksMigrationFeatureToggle gitRunbooksMigrationFeatureToggle)
        {
            this.queryExecutor = queryExecutor;
            this.gitRunbooksMigrationFeatureToggle = gitRunbooksMigrationFeatureToggle;
        }

        public async Task CheckCompatibility(Project project,
            GetProjectGitCompatibilityResponse compatibilityResponse,
            CancellationToken cancellationToken)
        {
            // When the migration toggle is enabled, runbooks are not reported, so the response
            // stays unchanged.
            if (await gitRunbooksMigrationFeatureToggle.IsEnabled(cancellationToken))
            {
                return;
            }

            // The project id is passed as the @projectId parameter, and only a count above zero
            // matters, so one runbook is enough to add the notice.
            if (await queryExecutor.DbContext.Database.ExecuteScalarAsync<int>(
                    "SELECT count(*) FROM [Runbook] WHERE [ProjectId] = @projectId", cancellationToken,
                    new CommandParameterValues
                    {
                        { "projectId", project.Id }
                    }) > 0)
            {
                // The message embeds an OctoLink to the runbooks docs.
                compatibilityResponse.Notices.Add(
                    $"Converting a project with [Runbooks]({OctoLink.Create("OperationsRunbooks")}) is supported, but version-controlled runbooks are not yet available, so these will remain as-is.");
            }
        }
    }
}
