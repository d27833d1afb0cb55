/*
 * Resolves a batch of environment names to static deployment environments and expects exactly one
 * environment for each requested name. The handler turns the request's names into raw strings and
 * queries the store for environments whose Name is in that list. It then compares the number of
 * matches with the number of requested names. Too many or too few matches raise a DomainException,
 * and otherwise every match is mapped to an environment resource.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tags;
using Octopus.Core.Mapping.Mappings.DeploymentEnvironmentMappings;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Features.DeploymentEnvironments
{
    public class GetDeploymentEnvironmentsByNamesRequestHandler : IHandleRequest<GetDeploymentEnvironmentsByNamesRequest, GetDeploymentEnvironmentsByNamesResponse>
    {
        readonly IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentsDocumentStore;
        readonly ICanonicalTagNameMapper canonicalTagNameMapper;

        public GetDeploymentEnvironmentsByNamesRequestHandler(IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentsDocumentStore, ICanonicalTagNameMapper canonicalTagNameMapper)
        {
            this.deploymentEnvironmentsDocumentStore = deploymentEnvironmentsDocumentStore;
            this.canonicalTagNameMapper = canonicalTagNameMapper;
        }
        
        public async Task<GetDeploymentEnvironmentsByNamesResponse> Handle(GetDeploymentEnvironmentsByNamesRequest request, CancellationToken cancellationToken)
        {
            var nameValues = request.Names.Select(i => i.Value).ToList();
            var deploymentEnvironments = await deploymentEnvironmentsDocumentStore
                .Query().Where(p => nameValues.Contains(p.Name))
                .ToListAsync(cancellationToken);

            // More matches than names means some name produced several environments, for example
            // two environments returned for one requested name; the message lists both the
            // requested names and the returned ones.
            if (deploymentEnvironments.Count > request.Names.Length)
                throw new DomainException($"Something went wrong, the search for deployment environments named '{string.Join(",", request.Names.Select(x => x.Value))}' returned '{string.Join(",", deploymentEnvironments.Select(x => x.Name))}', which is more results than expected");

            // The names reported are the requested ones with no case-insensitive match among the
            // results; for example, if Dev and Test are requested and only Dev is found, then 1 <
            // 2 and Test is reported.
            if (deploymentEnvironments.Count < request.Names.Length)
                throw new DomainException("Unable to locate deployment environment(s) named '"
                    + string.Join(",", request.Names
                        .Where(x => !deploymentEnvironments.Any(t => string.Equals(t.Name, x.Value, StringComparison.OrdinalIgnoreCase))))
                    + "'");

            // The resources keep the order in which the store returned the environments; they are
            // not rearranged into request order.
            return new GetDeploymentEnvironmentsByNamesResponse(
                        deploymentEnvironments
                            .Select(d => d.ToEnvironmentResource(canonicalTagNameMapper))
                            .ToArray());
        }
    }
}
