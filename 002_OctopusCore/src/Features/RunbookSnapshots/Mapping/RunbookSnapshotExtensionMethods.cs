/*
 * Converts a stored RunbookSnapshot into the RunbookSnapshotResource that API callers receive.
 * ToRunbookSnapshotResource sets the identifying fields through the resource constructor and fills
 * the rest through an object initializer. It hands the package list, the git resource list and the
 * hypermedia links to three private helpers. Each helper reads only the source snapshot and
 * returns a freshly built object, so nothing is shared between calls.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.RunbookSnapshots.Mapping;

public static class RunbookSnapshotExtensionMethods
{
    /// <summary>
    /// Builds the complete resource in one pass. If the snapshot has no GitReference, the
    /// resource's GitReference is null rather than an empty object.
    /// </summary>
    public static RunbookSnapshotResource ToRunbookSnapshotResource(this RunbookSnapshot source)
    {
        // Metadata is read once and supplies both LastModifiedOn and LastModifiedBy.
        var metadata = source.GetMetadata();

        // The null-forgiving operator on SpaceId only silences the nullable warning and performs
        // no check. RunbookId goes through ToRunbookId, and the frozen process id through
        // ToLegacyStringId, before reaching the constructor. Library variable set snapshots become
        // just their ids, in source order.
        var resource = new RunbookSnapshotResource(source.SpaceId!, source.ProjectId, source.RunbookId.ToRunbookId(), source.Name, source.Assembled, source.FrozenRunbookProcessId.ToLegacyStringId(), source.FrozenProjectVariableSetId, source.ProjectVariableSetSnapshotId)
        {
            Id = source.Id,
            Notes = source.Notes,
            LibraryVariableSetSnapshotIds = source.LibraryVariableSetSnapshots.Select(s => s.VariableSetSnapshotId).ToList(),
            SelectedPackages = GetSelectedPackages(source),
            SelectedGitResources = GetSelectedGitResources(source),
            Links = GetLinkCollection(source),
            LastModifiedOn = metadata.LastModifiedOn,
            LastModifiedBy = metadata.LastModifiedBy,
            GitReference = source.GitReference is not null ?
                new SnapshotGitReferenceResource {
                    GitRef = source.GitReference.GitRef,
                    GitCommit = source.GitReference.GitCommit,
                    VariablesGitCommit = source.GitReference.VariablesGitCommit
                } : null
        };

        return resource;
    }

    private static List<SelectedGitResource> GetSelectedGitResources(RunbookSnapshot source)
    {
        // Produces one SelectedGitResource per reference, keyed by action name. The nested
        // GitReferenceResource copies only GitRef and GitCommit; unlike the snapshot-level
        // reference, it has no VariablesGitCommit. An empty source gives an empty list.
        return source.SelectedGitResourceReferences.Select(r =>
            new SelectedGitResource(r.ActionName, new GitReferenceResource {
                GitRef = r.GitReference.GitRef,
                GitCommit = r.GitReference.GitCommit
            })
            {
                GitResourceReferenceName = r.GitResourceReferenceName,
            }).ToList();
    }

    private static List<SelectedPackage> GetSelectedPackages(RunbookSnapshot source)
    {
        // Copies each selected package field by field into a new SelectedPackage, keeping the
        // source order.
        return source.SelectedPackages
            .Select(item => new SelectedPackage
            {
                ActionName = item.ActionName,
                PackageReferenceName = item.PackageReferenceName,
                Version = item.Version
            }).ToList();
    }

    private static LinkCollection GetLinkCollection(RunbookSnapshot source)
    {
        // Space-level routes serve the links that are not tied to a project: Artifacts and
        // ProjectVariableSnapshot.
        var spaceScopedRoutes = Route.Api.ForSpace(source.SpaceId!);
        // Narrows the space routes to this project, using the path form that ToProjectPath
        // produces from the project id.
        var projectRoutes = Route.Api.ForSpace(source.SpaceId!).ForProject(source.ProjectId.ToProjectPath());

        // Most links are resolved from the snapshot id. RunbookRuns, RunbookRunPreview and
        // RunbookRunTenantPreview use ResolvePartial instead of Resolve. FrozenRunbookProcess and
        // ProjectVariableSnapshot use their own ids, Artifacts filters by regarding equal to the
        // snapshot id, and Web comes from the web routes rather than the API routes.
        return LinkCollection.Self(projectRoutes.RunbookSnapshots.Get.Resolve(new { id = source.Id }))
            .Add("Project", projectRoutes.Get)
                .Add("RunbookRuns", projectRoutes.RunbookSnapshots.GetRunbookRuns.ResolvePartial(new { id = source.Id }))
                .Add("RunbookRunTemplate", projectRoutes.RunbookSnapshots.RunbookRunTemplate.Resolve(new { id = source.Id }))
                .Add("RunbookRunPreview", projectRoutes.RunbookSnapshots.RunbookRunPreview.ResolvePartial(new { id = source.Id }))
                .Add("RunbookRunTenantPreview", projectRoutes.RunbookSnapshots.RunbookRunTenantPreview.ResolvePartial(new { id = source.Id }))
                .Add("FrozenRunbookProcess", projectRoutes.RunbookProcesses.Get.Resolve(new { id = source.FrozenRunbookProcessId }))
                .Add("Artifacts", spaceScopedRoutes.Artifacts.Index.Resolve(new { regarding = source.Id }))
                .Add("ProjectVariableSnapshot", spaceScopedRoutes.Variables.Get.Resolve(new { id = source.ProjectVariableSetSnapshotId }))
                .Add("Web", Route.Web.ForSpace(source.SpaceId!).RunbookSnapshots.Show.Resolve(new { id = source.Id }))
                .Add("SnapshotVariables", projectRoutes.RunbookSnapshots.SnapshotVariables.Resolve(new { id = source.Id }))
                .Add("Variables", projectRoutes.RunbookSnapshots.Variables.Resolve(new { id = source.Id }));
    }
}
