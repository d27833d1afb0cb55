/*
 * Resolves one static deployment environment from its exact name and returns it as an environment
 * resource. The handler queries the store for environments whose Name equals the request's name
 * value and takes the single match. If there is no match it throws an EntityNotFoundException
 * tagged with the entity type and the requested name. A match is mapped with the canonical tag
 * name mapper.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Environments;
using Octopus.Core.Features.Tags;
using Octopus.Core.Mapping.Mappings.DeploymentEnvironmentMappings;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Features.DeploymentEnvironments
{
    public class GetDeploymentEnvironmentByNameRequestHandler : IHandleRequest<GetDeploymentEnvironmentByNameRequest, GetDeploymentEnvironmentByNameResponse>
    {
        readonly IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironments;
        readonly ICanonicalTagNameMapper canonicalTagNameMapper;

        public GetDeploymentEnvironmentByNameRequestHandler(IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironments, ICanonicalTagNameMapper canonicalTagNameMapper)
        {
            this.deploymentEnvironments = deploymentEnvironments;
            this.canonicalTagNameMapper = canonicalTagNameMapper;
        }

        public async Task<GetDeploymentEnvironmentByNameResponse> Handle(GetDeploymentEnvironmentByNameRequest request, CancellationToken cancellationToken)
        {
            var nameValue = request.Name.Value;
            // The matches are loaded into a list before SingleOrDefault, so the single-match check
            // runs in memory; two environments with the same name make SingleOrDefault throw
            // InvalidOperationException rather than pick one.
            var model = (await deploymentEnvironments
                .Query().Where(p => p.Name == nameValue)
                .ToListAsync(cancellationToken))
                .SingleOrDefault();

            if (model == null)
                throw new EntityNotFoundException($"Environment named '{request.Name}' was not found.")
                    .WithEntityType<StaticDeploymentEnvironment>()
                    .WithEntityName<DeploymentEnvironmentName>(request.Name);

            return new GetDeploymentEnvironmentByNameResponse(model.ToEnvironmentResource(canonicalTagNameMapper));
        }
    }
}
