/*
 * Returns one process template as a resource, looked up by slug at a Git ref of the Platform Hub
 * repository. After the licence check, the request's ref is resolved against the fixed Platform
 * Hub connection id. The resolved ref and the slug then form the identifier used for the read.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using Octopus.Core.Features.ProcessTemplates.Mapping;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Git;

namespace Octopus.Core.Features.ProcessTemplates
{
    public class GetProcessTemplateBySlugRequestHandler : IHandleRequest<GetProcessTemplateBySlugRequest, ProcessTemplateResource>
    {
        readonly IReadOnlyDocumentStore<ProcessTemplate, ProcessTemplateIdentifier> processTemplateDocumentStore;
        readonly Mapping.ICreateProcessTemplateResourceFromProcessTemplate processTemplateResourceCreator;
        readonly IGitRefResolver gitRefResolver;
        readonly ProcessTemplatesLicenseChecker processTemplatesLicenseChecker;

        public GetProcessTemplateBySlugRequestHandler(IReadOnlyDocumentStore<ProcessTemplate, ProcessTemplateIdentifier> processTemplateDocumentStore, Mapping.ICreateProcessTemplateResourceFromProcessTemplate processTemplateResourceCreator, IGitRefResolver gitRefResolver, ProcessTemplatesLicenseChecker processTemplatesLicenseChecker)
        {
            this.processTemplateDocumentStore = processTemplateDocumentStore;
            this.processTemplateResourceCreator = processTemplateResourceCreator;
            this.gitRefResolver = gitRefResolver;
            this.processTemplatesLicenseChecker = processTemplatesLicenseChecker;
        }

        public async Task<ProcessTemplateResource> Handle(GetProcessTemplateBySlugRequest request, CancellationToken cancellationToken)
        {
            processTemplatesLicenseChecker.CheckProcessTemplates();
            var platformHubConnectionId = "platformhubconnection".ToPlatformHubConnectionId();
            var gitRef = await gitRefResolver.Resolve(platformHubConnectionId, request.GitRef, cancellationToken);
            // The read goes through AsUserWithAllPermissions, so it does not depend on the caller
            // holding the permissions the store would otherwise check. The reason passed with the
            // call states that consumers of process templates do not need PlatformHubView.
            var processTemplate = await processTemplateDocumentStore.AsUserWithAllPermissions("Process template consumers don't require PlatformHubView")
                .GetAsync(new ProcessTemplateIdentifier(gitRef, request.Slug), cancellationToken);
            // The template is mapped as loaded, with no filtering by space.
            return processTemplateResourceCreator.Create(processTemplate);
        }
    }
}
