/*
 * Works out which of the named environments a release may be promoted to. It finds the release by
 * project name and version through the mediator, then loads the release document and its channel.
 * It then queries for environments whose names are in the request and whose type suits the
 * channel. The number of matches must equal the number of names requested. It gets the promotion
 * list from the deployment template for lifecycle channels, or from the release deployment
 * template for ephemeral-environment channels. It returns the entries whose names match a found
 * environment.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace Octopus.Core.Features.Projects.Releases.Deployments
{
    public class GetDeploymentPromotionTargetsRequestV1Handler : IHandleRequest<GetDeploymentPromotionTargetsRequestV1, GetDeploymentPromotionTargetsResponseV1>
    {
        readonly IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentsDocumentStore;
        readonly IReadOnlyDocumentStore<Channel, string> channelDocumentStore;
        private readonly IReadOnlyDocumentStore<Release, ReleaseId> releaseDocumentStore;
        readonly IMediator mediator;

        public GetDeploymentPromotionTargetsRequestV1Handler(
            IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentsDocumentStore,
            IReadOnlyDocumentStore<Channel, string> channelDocumentStore,
            IReadOnlyDocumentStore<Release, ReleaseId> releaseDocumentStore,
            IMediator mediator
        )
        {
            this.deploymentEnvironmentsDocumentStore = deploymentEnvironmentsDocumentStore;
            this.releaseDocumentStore = releaseDocumentStore;
            this.channelDocumentStore = channelDocumentStore;
            this.mediator = mediator;
        }

        public async Task<GetDeploymentPromotionTargetsResponseV1> Handle(GetDeploymentPromotionTargetsRequestV1 request, CancellationToken cancellationToken)
        {
            // The version lookup returns only a resource. The full release document is loaded by
            // id because the channel id and space id are needed later.
            var release = await mediator.Request<GetProjectReleaseByVersionRequest, GetProjectReleaseByVersionResponse>(new GetProjectReleaseByVersionRequest(request.ProjectName, request.Version), cancellationToken);
            var releaseDocument = await releaseDocumentStore.GetAsync(release.Resource.Id, cancellationToken);

            var channel = await channelDocumentStore.GetAsync(releaseDocument.ChannelId.Value, cancellationToken);

            var nameValues = request.EnvironmentNames.Select(i => i.Value).ToList();

            // The type filter uses EnvironmentTypeForChannel. As a result, lifecycle channels
            // match only static environments and ephemeral-environment channels match only
            // ephemeral ones.
            var deploymentEnvironments = await deploymentEnvironmentsDocumentStore.Query()
                .Where(p => nameValues.Contains(p.Name))
                .Where(p => p.Type == EnvironmentTypeForChannel(channel.Type))
                .ToListAsync(cancellationToken);

            // Example: a request for Dev that finds two environments named Dev gives a count of 2,
            // which is more than 1, so this throws and lists both the requested and the found
            // names.
            if (deploymentEnvironments.Count > request.EnvironmentNames.Length)
            {
                throw new DomainException($"Something went wrong, the search for deployment environments named '{string.Join(",", request.EnvironmentNames.Select(x => x.Value))}' returned '{string.Join(",", deploymentEnvironments.Select(x => x.Name))}', which is more results than expected");
            }

            if (deploymentEnvironments.Count < request.EnvironmentNames.Length)
            {
                // The message lists requested names that have no case-insensitive match among the
                // found environments. Example: a request for Dev and Prod that finds only Dev
                // gives 1, which is less than 2, and the message names Prod.
                throw new DomainException($"Unable to locate deployment environment(s) named '{string.Join(",", request.EnvironmentNames.Where(x => deploymentEnvironments.Any(t => string.Equals(t.Name, x.Value, System.StringComparison.OrdinalIgnoreCase)) == false))}'");
            }

            // The list stays empty for any other channel type, and the response is then empty.
            var availablePromoteTo = new List<DeploymentPromotionTarget>();
            if (channel.Type == ChannelType.Lifecycle)
            {
                availablePromoteTo = (await mediator.Request<GetTemplateRequest, GetTemplateResponse>(new GetTemplateRequest(request.ProjectName, request.Version), cancellationToken)).DeploymentTemplate.PromoteTo;
            }
            else if (channel.Type == ChannelType.EphemeralEnvironment)
            {
                availablePromoteTo = (await mediator.Request<Octopus.Core.Features.Releases.MessageContracts.GetReleaseDeploymentTemplateRequest,
                    Octopus.Core.Features.Releases.MessageContracts.GetReleaseDeploymentTemplateResponse>(
                    new Octopus.Core.Features.Releases.MessageContracts.GetReleaseDeploymentTemplateRequest(releaseDocument.SpaceId, releaseDocument.Id), cancellationToken)).Resource.PromoteTo;
            }

            var response = new List<DeploymentPromotionTarget>();

            foreach (var environment in deploymentEnvironments)
            {
                // Matching is case-insensitive. The result follows the order of the found
                // environments and silently drops any that are not in the promotion list. Example:
                // if Dev and Prod are found but only Prod is promotable, the result is Prod alone.
                var target = availablePromoteTo.FirstOrDefault(p => string.Equals(p.Name, environment.Name, System.StringComparison.OrdinalIgnoreCase));
                if (target != null)
                {
                    response.Add(target);
                }
            }

            return new GetDeploymentPromotionTargetsResponseV1(response);
        }
        
        /// <summary>
        /// Any channel type other than these two throws DomainException.
        /// </summary>
        private DeploymentEnvironmentType EnvironmentTypeForChannel(ChannelType channelType)
        {
            switch (channelType)
            {
                case ChannelType.Lifecycle:
                    return DeploymentEnvironmentType.Static;
                case ChannelType.EphemeralEnvironment:
                    return DeploymentEnvironmentType.Ephemeral;
                default:
                    throw new DomainException($"Unsupported channel type: {channelType}");
            }
        }
    }
}
