/*
 * Builds a link for opening a pull request from a source branch into a target branch of a
 * project's repository. The project is loaded and the link provider is asked for the link. Only a
 * found result sets Link, to its absolute URI; any other result returns a response with Link
 * unset.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Git.LinkProviders;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects;

public class GetPullRequestLinkRequestHandler(
    IReadOnlyDocumentStore<Project, string> projectDocumentStore,
    IGitLinkProvider linkProvider) : IHandleRequest<GetPullRequestLinkRequest, GetPullRequestLinkResponse>
{
    public async Task<GetPullRequestLinkResponse> Handle(
        GetPullRequestLinkRequest request,
        CancellationToken cancellationToken)
    {
        var project = await projectDocumentStore.GetAsync(request.ProjectId.Value, cancellationToken);
        var link = await linkProvider.TryGetCreatePullRequestLink(project, request.TargetBranch, request.SourceBranch, cancellationToken);
        switch (link)
        {
            case GitLinkFoundResult found:
                return new GetPullRequestLinkResponse
                {
                    Link = found.Link.AbsoluteUri
                };
            default:
                return new GetPullRequestLinkResponse();
        }
    }
}
