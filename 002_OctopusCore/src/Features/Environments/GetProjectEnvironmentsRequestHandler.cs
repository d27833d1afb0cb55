/*
 * Returns one page of the environments reachable through all of a project's lifecycles. The
 * project is loaded first, and the lifecycle service then supplies its base environments,
 * optionally limited to the requested environment types. A case-insensitive partial-name filter
 * runs in memory before paging. The reported total is the filtered count before Skip and Take.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Environments.MessageContracts;
using Octopus.Core.Infrastructure;
using Octopus.Core.Mapping.Mappings.DeploymentEnvironmentMappings;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Features.Environments
{
    internal class GetProjectEnvironmentsRequestHandler : IHandleRequest<MessageContracts.GetProjectEnvironmentsRequest, PaginatedCollection<BaseEnvironmentV2Resource>>
    {
        readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        readonly ILifecycleService lifecycleService;

        public GetProjectEnvironmentsRequestHandler(IReadOnlyDocumentStore<Project, string> projectDocumentStore, ILifecycleService lifecycleService)
        {
            this.projectDocumentStore = projectDocumentStore;
            this.lifecycleService = lifecycleService;
        }

        public async Task<PaginatedCollection<BaseEnvironmentV2Resource>> Handle(MessageContracts.GetProjectEnvironmentsRequest request, CancellationToken cancellationToken)
        {
            var project = await projectDocumentStore.GetAsync(request.ProjectId.Value, cancellationToken);
            // Type values are parsed ignoring case. A null Type list stays null and is passed on
            // as-is, while a value that names no DeploymentEnvironmentType makes Enum.Parse throw
            // ArgumentException.
            var environmentTypes = request.Type?.Select(t => Enum.Parse<DeploymentEnvironmentType>(t.Value, true)).ToArray();
            var environments = await lifecycleService.GetBaseEnvironmentsForAllLifecyclesForProject(project, cancellationToken, environmentTypes);

            // A null, empty or whitespace-only PartialName means no name filter. Otherwise any
            // environment whose name contains the text, in any case, is kept.
            if (!string.IsNullOrWhiteSpace(request.PartialName))
            {
                environments = environments.Where(e => e.Name.Contains(request.PartialName, StringComparison.OrdinalIgnoreCase)).ToArray();
            }

            // Paging runs on the filtered list. For example, 25 matches with Skip 20 and Take 10
            // return 5 items, while the total stays 25.
            var paginatedCollection = environments
                .Skip(request.Skip)
                .Take(request.Take)
                .ToArray()
                .Select(e => e.ToBaseEnvironmentV2Resource())
                .ToPaginatedCollection(request.Take, environments.Count);
            return paginatedCollection;
        }
    }
}
