/*
 * Lists the file names found under the migrated draft runbooks folder of a Git-backed project at a
 * given Git reference. The project must have its runbooks in Git, or a DomainException is raised
 * before any Git work starts. The reference is resolved first, then the project's repository is
 * obtained and a commit reader is opened on that reference. The reader's file system is read at
 * the project's base path joined with the migrated draft path.
 */
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using Octopus.Core.Features.Runbooks;
using Octopus.Core.Git;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Git.Repositories;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects.Bff;

public class GetMigratedDraftRunbooksBffRequestHandler : IHandleRequest<GetMigratedDraftRunbooksBffRequest, GetMigratedDraftRunbooksBffResponse>
{
    readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
    readonly IGitRepositoryFactory gitRepositoryFactory;
    readonly IGitRefResolver gitRefResolver;

    public GetMigratedDraftRunbooksBffRequestHandler(
        IReadOnlyDocumentStore<Project, string> projectDocumentStore,
        IGitRepositoryFactory gitRepositoryFactory,
        IGitRefResolver gitRefResolver)
    {
        this.projectDocumentStore = projectDocumentStore;
        this.gitRepositoryFactory = gitRepositoryFactory;
        this.gitRefResolver = gitRefResolver;
    }

    public async Task<GetMigratedDraftRunbooksBffResponse> Handle(GetMigratedDraftRunbooksBffRequest request, CancellationToken cancellationToken)
    {
        var project = await projectDocumentStore.GetAsync(request.ProjectId.Value, cancellationToken);

        // The pattern checks the settings type and the RunbooksAreInGit flag together, and it
        // binds gitPersistenceSettings, whose BasePath is needed below to build the folder path.
        if (project.PersistenceSettings is not GitPersistenceSettings { ConversionState.RunbooksAreInGit: true } gitPersistenceSettings)
            throw new DomainException("Received a request for migrated draft Runbooks for a project that does not have Runbooks in Git.");

        var gitReference = await gitRefResolver.Resolve(project.Id.ToProjectId(), request.GitRef, cancellationToken);
        var gitRepository = await gitRepositoryFactory.GetOrCreate(project.Id.ToProjectId(), cancellationToken);
        var commitReader = await gitRepository.GetCommitReader(gitReference, cancellationToken);
        // Only the third element of the reader, its file system, is used here.
        var (_, _, fileSystem) = commitReader;
        var gitPath = gitPersistenceSettings.BasePath.CombineGitPath(DraftRunbookWriter.MigratedDraftPath);

        try
        {
            var filenames = (await fileSystem.GetFilesTextForPath(gitPath, cancellationToken))
                .Select(x => x.Name)
                .ToList();

            return new GetMigratedDraftRunbooksBffResponse(gitPath, filenames);
        }
        catch (FileNotFoundException)
        {
            // A missing folder is treated as having no migrated drafts, so the caller still gets
            // the path, paired with an empty list.
            return new GetMigratedDraftRunbooksBffResponse(gitPath, Array.Empty<string>());
        }
    }
}
