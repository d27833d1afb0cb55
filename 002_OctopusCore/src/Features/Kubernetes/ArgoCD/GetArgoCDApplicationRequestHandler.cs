/*
 * Answers a request for one Argo CD application. It loads every stored space Git credential, wraps
 * the list in a selector from the injected factory, then finds the application that matches both
 * the requested gateway id and application id. The application is mapped to its resource form with
 * that selector passed in, so the credential lookup must finish before the mapping step.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Kubernetes.ArgoCD.Git;
using Octopus.Core.Model.GitCredentials.Spaces;
using Octopus.Core.Model.Kubernetes.ArgoCD;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts;

namespace Octopus.Core.Features.Kubernetes.ArgoCD
{
    public class GetArgoCDApplicationRequestHandler : IHandleRequest<GetArgoCDApplicationRequest, GetArgoCDApplicationResponse>
    {
        /// <summary>
        /// Read-only source of the Git credentials, which are read in full on every request.
        /// </summary>
        readonly IReadOnlyDocumentStore<SpaceGitCredential, string> gitCredentialStore;
        /// <summary>
        /// Factory that turns the loaded credential list into the selector used by the resource
        /// mapping.
        /// </summary>
        readonly SpaceGitCredentialSelector.Factory gitCredentialSelectorFactory;
        readonly IReadOnlyDocumentStore<ArgoCDApplication, ArgoCDApplicationId> applicationDocumentStore;

        public GetArgoCDApplicationRequestHandler(IReadOnlyDocumentStore<ArgoCDApplication, ArgoCDApplicationId> applicationDocumentStore,
            IReadOnlyDocumentStore<SpaceGitCredential, string> gitCredentialStore,
            SpaceGitCredentialSelector.Factory gitCredentialSelectorFactory)
        {
            this.gitCredentialStore = gitCredentialStore;
            this.gitCredentialSelectorFactory = gitCredentialSelectorFactory;
            this.applicationDocumentStore = applicationDocumentStore;
        }

        public async Task<GetArgoCDApplicationResponse> Handle(GetArgoCDApplicationRequest request, CancellationToken cancellationToken)
        {
            // Loads the whole credential set with no filter, so the cost of each request grows
            // with the number of stored credentials.
            var gitCredentials = await gitCredentialStore
                .Query()
                .ToListAsync(cancellationToken);
            // The selector is built once per request and must exist before mapping, because
            // ToArgoCDApplicationResource takes it as an argument.
            var gitSelector = gitCredentialSelectorFactory(gitCredentials);
            
            // RepositoryAdded git credentials are tied to the Gateway but the Applications index them based on git URL. 
            // Having an ArgoCD gateway query param is to key the request to the gateway store GitCredentials which is a shared repo.
            var application = await applicationDocumentStore.Query().Where(a => a.ArgoCDGatewayId == request.ArgoCDGatewayId && a.Id == request.ApplicationId).SingleAsync(cancellationToken);
            
            // Both lookups are complete at this point, and the selector is passed into the mapping
            // of the single matched application.
            return new GetArgoCDApplicationResponse(application.ToArgoCDApplicationResource(gitSelector));
        }
    }
}
