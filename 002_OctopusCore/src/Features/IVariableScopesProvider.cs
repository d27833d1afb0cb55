/*
 * Provides the scope values a variable can use. It returns the available values for a nullable
 * variable set, or the values for a project reference. Both queries run through a query executor
 * supplied by the caller and can be cancelled.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Model.Accounts;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects.ProjectTrigger.ScheduledTriggerFilters;
using Octopus.Core.Model.DeploymentFreezes;
using Octopus.Core.Resources;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Features
{
    public interface IVariableScopesProvider
    {
        Task<VariableScopeValues> GetAvailableScopeValues(VariableSet? model, IOctopusQueryExecutor queryExecutor, CancellationToken cancellationToken);
        Task<VariableScopeValues> GetProjectScopeValues(ProjectReference projectReference, IOctopusQueryExecutor queryExecutor, CancellationToken cancellationToken);
    }
}
