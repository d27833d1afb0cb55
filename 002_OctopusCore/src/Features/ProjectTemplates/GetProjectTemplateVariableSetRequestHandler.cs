/*
 * Answers a request for one project template's variable set as stored in Git. It first requires
 * the project templates toggle and then runs the license check. Next it resolves the requested Git
 * reference against a fixed Platform Hub connection and builds a document id from the template
 * slug and the resolved ref. It loads that document from the read-only store and maps it to a
 * response resource.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using Octopus.Core.Git;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Git;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ProjectTemplates;

public class GetProjectTemplateVariableSetRequestHandler : IHandleRequest<GetProjectTemplateVariableSetRequest, GetProjectTemplateVariableSetResponse>
{
    /// <summary>
    /// Read-only store keyed by the Git-based identifier built in Handle; this handler only reads
    /// from it.
    /// </summary>
    private readonly IReadOnlyDocumentStore<ProjectTemplateVariableSet, ProjectTemplateVariableSetIdentifier> variableSetDocumentStore;
    private readonly IGitRefResolver gitRefResolver;
    private readonly ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle;
    private readonly ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker;

    public GetProjectTemplateVariableSetRequestHandler(IReadOnlyDocumentStore<ProjectTemplateVariableSet, ProjectTemplateVariableSetIdentifier> variableSetDocumentStore,
                                                       IGitRefResolver gitRefResolver,
                                                       ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle,
                                                       ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker)
    {
        this.variableSetDocumentStore = variableSetDocumentStore;
        this.gitRefResolver = gitRefResolver;
        this.projectTemplatesFeatureToggle = projectTemplatesFeatureToggle;
        this.projectTemplatesLicenseChecker = projectTemplatesLicenseChecker;
    }

    public async Task<GetProjectTemplateVariableSetResponse> Handle(GetProjectTemplateVariableSetRequest request, CancellationToken cancellationToken)
    {
        // The toggle is checked first, so when it is off the caller gets a not-found error and
        // neither the license check nor any Git lookup runs.
        if (!await projectTemplatesFeatureToggle.IsEnabled(cancellationToken))
        {
            throw new EntityNotFoundException("Project templates feature toggle is not enabled.");
        }

        projectTemplatesLicenseChecker.CheckProjectTemplates();

        var platformHubConnectionId = "platformhubconnection".ToPlatformHubConnectionId();
        // The reference in the request is resolved against the Platform Hub connection. A null
        // result means it could not be resolved, and the request fails with the unresolved value
        // in the message.
        var gitRef = await gitRefResolver.Resolve(platformHubConnectionId, request.GitRef, cancellationToken);

        if (gitRef == null)
        {
            throw new ArgumentException($"Could not resolve Git reference for the Platform Hub {request.GitRef}");
        }

        // The id pairs the slug with the resolved ref, so the same slug read at two different refs
        // addresses two different documents.
        var id = new ProjectTemplateVariableSetGitId(request.TemplateSlug, gitRef);

        var variableSet = await variableSetDocumentStore.GetAsync(id, cancellationToken);
        // A missing document is reported as an argument error naming the slug, not as a not-found
        // error.
        if (variableSet == null)
        {
            throw new ArgumentException($"No templated variable set found for project template {request.TemplateSlug}");
        }

        var response = new GetProjectTemplateVariableSetResponse(variableSet.ToProjectTemplateVariablesResource());
        return response;
    }
}
