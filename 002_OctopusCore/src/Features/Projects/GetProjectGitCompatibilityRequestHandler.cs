/*
 * Reports whether a project can be converted to version control, returning a response whose Errors
 * list carries any blockers. Projects already using Git persistence get a fixed error without
 * calling the checker. All other projects get whatever response the compatibility checker builds.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Git.Compatibility;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects;

public class GetProjectGitCompatibilityRequestHandler : IHandleRequest<GetProjectGitCompatibilityRequest, GetProjectGitCompatibilityResponse>
{
    readonly IReadOnlyDocumentStore<Project, string> projects;
    readonly IVersionControlCompatibilityChecker versionControlCompatibilityChecker;

    public GetProjectGitCompatibilityRequestHandler(
        IReadOnlyDocumentStore<Project, string> projects,
        IVersionControlCompatibilityChecker versionControlCompatibilityChecker)
    {
        this.projects = projects;
        this.versionControlCompatibilityChecker = versionControlCompatibilityChecker;
    }

    public async Task<GetProjectGitCompatibilityResponse> Handle(GetProjectGitCompatibilityRequest request, CancellationToken cancellationToken)
    {
        var project = await projects.GetAsync(request.ProjectId.Value, cancellationToken);
        var response = new GetProjectGitCompatibilityResponse();

        if (project.PersistenceSettings is GitPersistenceSettings)
        {
            response.Errors.Add("This project is already version-controlled.");
            return response;
        }

        // The response created above is discarded and replaced wholesale by the checker's
        // response, so nothing added to the first instance carries over for non-Git projects.
        response = await versionControlCompatibilityChecker.GetProjectCompatibilityResponse(project, cancellationToken);

        return response;
    }
}
