/*
 * Returns up to three of a project's newest releases, ordered by assembly time, that the caller
 * may view, along with links for each. Handle queries releases in the request's space and project
 * and checks view access on each one. It flattens the allowed releases into
 * OverviewReleaseBffRecord, then builds OverviewReleaseBff items with git references and route
 * links. It keeps no state between calls apart from the injected query executor.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.Releases.Bff.MessageContracts;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Routes;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Util;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Releases.Bff;

/// <summary>
/// Handler for the release overview endpoint.
/// The Release Details Overview tab task definition needs an endpoint to call to without worrying about what form the releases take.
/// </summary>
internal partial class GetOverviewReleasesBffRequestHandler(IOctopusQueryExecutor queryExecutor) : IHandleRequest<GetOverviewReleasesBffRequest, GetOverviewReleasesBffResponse>
{
    public async Task<GetOverviewReleasesBffResponse> Handle(GetOverviewReleasesBffRequest request, CancellationToken cancellationToken)
    {
        // The limit of three is applied in the query, before the access check. A hidden release
        // among the newest three is therefore dropped rather than replaced by an older one, and a
        // project with no releases gives an empty array.
        var releases = await queryExecutor.Query<Core.Model.Projects.Release>()
            .Where(record => record.SpaceId == request.SpaceId && record.ProjectId == request.ProjectId)
            .OrderByDescending(record => record.Assembled)
            .Take(3)
            .ToListAsync(cancellationToken);

        // Checks ReleaseView on each release through the release access checker. Where keeps the
        // newest-first order.
        var accessChecker = queryExecutor.GetAccessChecker<Core.Model.Projects.Release>();

        // The null-conditional reads leave GitRef and GitCommit null for a release that has no
        // version control reference.
        var allowedResults = releases.Where(record => accessChecker.CanView(record).IsAllowed).Select(record => new OverviewReleaseBffRecord
        {
            SpaceId = record.SpaceId,
            ProjectId = record.ProjectId,
            ChannelId = record.ChannelId,
            Version = record.Version,
            Id = record.Id,
            GitRef = record.VersionControlReference?.GitRef,
            GitCommit = record.VersionControlReference?.GitCommit,
        }).ToList();
        var spaceRoutes = Route.Api.ForSpace(request.SpaceId);
        var response = new GetOverviewReleasesBffResponse(allowedResults.Select(model => new OverviewReleaseBff
        {
            Id = model.Id, 
            Version = model.Version,
            ChannelId = model.ChannelId,
            ProjectId = model.ProjectId,
            SpaceId = model.SpaceId,
            VersionControlReference = new Core.VersionControlSystemStorage.GitReference{ GitCommit = model.GitCommit, GitRef = model.GitRef},
            Links = LinkCollection.Self(UrlTemplate.Resolve(spaceRoutes.Releases.Get, new {model.Id}))
                .Add("DeploymentTemplate", UrlTemplate.Resolve(spaceRoutes.Releases.DeploymentTemplate, new {model.Id}))
        }).ToArray());
        return response;
    }

    public class OverviewReleaseBffRecord
    {
        public SpaceId SpaceId { get; set; }
        public ProjectId ProjectId { get; set; }
        public ChannelId ChannelId { get; set; }
        public string Version { get; set; }
        public ReleaseId Id { get; set; }
        public string GitRef { get; set; }
        public string GitCommit { get; set; }
    }}
