/*
 * Returns one page of full process template resources read from the platform hub Git connection at
 * a resolved ref. After the license check and ref resolution, every template at that ref is mapped
 * to a resource and sorted by name. The total is counted, and only then is the page cut, so the
 * total reflects all templates rather than the page.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using Octopus.Core.Features.ProcessTemplates.Mapping;
using Octopus.Core.Git;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Persistence.Git;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ProcessTemplates
{
    public class GetProcessTemplatesRequestHandler : IHandleRequest<GetProcessTemplatesRequest, GetProcessTemplatesResponse>
    {
        readonly IGitRefResolver gitRefResolver;
        readonly ProcessTemplatesLicenseChecker processTemplatesLicenseChecker;
        readonly IReadOnlyGitDocumentQuery<ProcessTemplate, ProcessTemplateIdentifier> processTemplateGitDocumentQuery;
        readonly Mapping.ICreateProcessTemplateResourceFromProcessTemplate processTemplateResourceCreator;

        public GetProcessTemplatesRequestHandler(IGitRefResolver gitRefResolver,
            ProcessTemplatesLicenseChecker processTemplatesLicenseChecker,
            Mapping.ICreateProcessTemplateResourceFromProcessTemplate processTemplateResourceCreator,
            IReadOnlyGitDocumentQuery<ProcessTemplate, ProcessTemplateIdentifier> processTemplateGitDocumentQuery)
        {
            this.gitRefResolver = gitRefResolver;
            this.processTemplatesLicenseChecker = processTemplatesLicenseChecker;
            this.processTemplateResourceCreator = processTemplateResourceCreator;
            this.processTemplateGitDocumentQuery = processTemplateGitDocumentQuery;
        }

        public async Task<GetProcessTemplatesResponse> Handle(GetProcessTemplatesRequest request, CancellationToken cancellationToken)
        {
            processTemplatesLicenseChecker.CheckProcessTemplates();
            // The connection id is built from a fixed name, so every request reads from the same
            // Git connection.
            var platformHubConnectionId = "platformhubconnection".ToPlatformHubConnectionId();
            var gitRef = await gitRefResolver.Resolve(platformHubConnectionId, request.GitRef, cancellationToken);

            // Each template is mapped before sorting because the sort key is the resource's Name.
            var processTemplates =
                (await processTemplateGitDocumentQuery.QueryAsync(platformHubConnectionId, gitRef, cancellationToken))
                .Select(pt => processTemplateResourceCreator.Create(pt))
                .OrderBy(ptr => ptr.Name)
                .ToArray();

            // The total is taken before paging, so 45 templates with skip 30 and take 30 report 45
            // while returning 15.
            var totalResults = processTemplates.Length;
            (var skip, var take) = request.GetPaginationValues(0, 30);
            var processTemplateResources = processTemplates
                .Skip(skip).Take(take)
                .ToArray();

            return new GetProcessTemplatesResponse(processTemplateResources,
                totalResults,
                take);
        }
    }
}
