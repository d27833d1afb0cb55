/*
 * Reports three yes/no facts about a project template named by its slug: whether its deployment
 * process at a given git ref has steps, whether any version documents exist for it, and whether
 * any share documents link it to spaces. Handle first checks the feature toggle, then resolves the
 * requested ref against a fixed platform hub connection id, and then runs the three lookups one
 * after another. Only the steps check uses the resolved ref; the version and share checks match on
 * the slug alone and query with all permissions.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ProjectTemplates;
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using Octopus.Core.Features.UserOnboarding.MessageContracts;
using Octopus.Core.Git;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Model.ProjectTemplates.Snapshot;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
#nullable enable

namespace Octopus.Core.Features.UserOnboarding;

public class GetProjectTemplateStatusRequestHandler : IHandleRequest<GetProjectTemplateStatusRequest, GetProjectTemplateStatusResponse>
{
    readonly IReadOnlyDocumentStore<ProjectTemplateDeploymentProcess, ProjectTemplateDeploymentProcessIdentifier> projectTemplateDeploymentProcessDocumentStore;
    readonly IReadOnlyDocumentStore<ProjectTemplateVersion, ProjectTemplateVersionId> projectTemplateVersionDocumentStore;
    readonly IReadOnlyDocumentStore<ProjectTemplateShare, ProjectTemplateShareId> projectTemplateShareDocumentStore;
    readonly IGitRefResolver gitRefResolver;
    readonly ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle;
    public GetProjectTemplateStatusRequestHandler(
        ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle,
        IReadOnlyDocumentStore<ProjectTemplateDeploymentProcess, ProjectTemplateDeploymentProcessIdentifier> projectTemplateDeploymentProcessDocumentStore,
        IReadOnlyDocumentStore<ProjectTemplateVersion, ProjectTemplateVersionId> projectTemplateVersionDocumentStore,
        IReadOnlyDocumentStore<ProjectTemplateShare, ProjectTemplateShareId> projectTemplateShareDocumentStore,
        IGitRefResolver gitRefResolver)
    {
        this.projectTemplateDeploymentProcessDocumentStore = projectTemplateDeploymentProcessDocumentStore;
        this.projectTemplateVersionDocumentStore = projectTemplateVersionDocumentStore;
        this.projectTemplateShareDocumentStore = projectTemplateShareDocumentStore;
        this.gitRefResolver = gitRefResolver;
        this.projectTemplatesFeatureToggle = projectTemplatesFeatureToggle;
    }
    public async Task<GetProjectTemplateStatusResponse> Handle(GetProjectTemplateStatusRequest request, CancellationToken cancellationToken)
    {
        // When the toggle is off the caller gets a not-found error, not a status with all three
        // flags false, and no store or ref resolution is touched.
        if (!await projectTemplatesFeatureToggle.IsEnabled(cancellationToken))
        {
            throw new EntityNotFoundException("Project templates feature toggle is not enabled.");
        }

        var platformHubConnectionId = "platformhubconnection".ToPlatformHubConnectionId();
        // The process document is keyed by slug plus resolved ref, so the ref must be resolved
        // before the steps lookup can build its identifier.
        var resolvedGitRef = await gitRefResolver.Resolve(platformHubConnectionId, request.GitRef, cancellationToken);

        // The three checks are awaited one by one, so their store calls run in sequence, not in
        // parallel.
        var hasSteps = await HasDeploymentProcessSteps(request.Slug, resolvedGitRef, cancellationToken);

        var hasPublishedVersions = await HasPublishedVersions(request.Slug, cancellationToken);

        var hasSharedToSpaces = await HasSharedToSpaces(request.Slug, cancellationToken);

        return new GetProjectTemplateStatusResponse(hasSteps, hasPublishedVersions, hasSharedToSpaces);
    }
    async Task<bool> HasDeploymentProcessSteps(CalvaDor.MessageContracts.Features.Projects.ProjectTemplateSlug projectTemplateSlug, CalvaDor.MessageContracts.Git.GitRef gitRef, CancellationToken cancellationToken)
    {
        var id = new ProjectTemplateDeploymentProcessIdentifier(projectTemplateSlug, gitRef);
        var process = await projectTemplateDeploymentProcessDocumentStore.GetOrNullAsync(id, cancellationToken);
        // A missing document or a null step list makes the comparison null > 0, which is false;
        // for example 0 steps gives false and 2 steps gives true.
        return process?.GetV1Steps()?.Count > 0;
    }
    async Task<bool> HasPublishedVersions(CalvaDor.MessageContracts.Features.Projects.ProjectTemplateSlug projectTemplateSlug, CancellationToken cancellationToken)
    {
        // Any version document whose template slug value equals the requested slug counts; no
        // other filter is applied, so one match is enough for true.
        return await projectTemplateVersionDocumentStore
            .AsUserWithAllPermissions("Project template status check")
            .Query()
            .Where(v => v.ProjectTemplate.Slug.Value == projectTemplateSlug.Value)
            .AnyAsync(cancellationToken);
    }
    async Task<bool> HasSharedToSpaces(CalvaDor.MessageContracts.Features.Projects.ProjectTemplateSlug projectTemplateSlug, CancellationToken cancellationToken)
    {
        // The share document stores the slug as a plain value, so it is compared with the slug's
        // Value rather than with the slug object.
        return await projectTemplateShareDocumentStore
            .AsUserWithAllPermissions("Project template status check")
            .Query()
            .Where(pts => pts.ProjectTemplateSlug == projectTemplateSlug.Value)
            .AnyAsync(cancellationToken);
    }
}
