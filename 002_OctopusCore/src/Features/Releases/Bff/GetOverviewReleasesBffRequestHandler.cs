using System.Linq.Expressions;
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
        // Paging and newest-first sorting happen in the query, before the permission check below.
        // The response therefore holds at most three releases, and fewer when some of those three
        // are not viewable.
        var query = ReleaseQueryBuilder.Release()
            .HasSpace(request.SpaceId)
            .HasProjectId(request.ProjectId)
            .PageSize(3)
            .SortDescending(record => record.AssembledDate);
        
        // Accepts every record, so all narrowing comes from the query's space, project and page
        // size.
        Expression<Func<GetOverviewReleasesBffRequestHandler.OverviewReleaseBffRecord, bool>> releaseFilter = record => true;

        // Projects only the columns the response needs.
        var results = await queryExecutor.SelectAsync(query, record => new OverviewReleaseBffRecord
        {
            SpaceId = record.SpaceId,
            ProjectId = record.ProjectId,
            ChannelId = record.ChannelId,
            Version = record.Version,
            Id = record.Id,
            GitRef = record.GitRef,
            GitCommit = record.GitCommit,
        }, releaseFilter.Compile());

        // Checks ViewReleases scoped to the requested space.
        var accessChecker = permissionService.GetAccessCheckerForContext(new PermissionsByScoping(ReleasePermissions.ViewReleases,
            request.SpaceId));

        // A Release is built only to hand to the checker, with empty deployment settings and
        // nulls, so the check sees just id, space, project, channel and version. Where keeps the
        // newest-first order.
        var allowedResults = results.Where(r => accessChecker.CanView(new Core.Model.Projects.Release(r.Id, r.SpaceId, r.ProjectId, r.ChannelId, r.Version, new Core.Model.Projects.ReleaseDeploymentSettings(), null, null, null)).IsAllowed).ToList();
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
