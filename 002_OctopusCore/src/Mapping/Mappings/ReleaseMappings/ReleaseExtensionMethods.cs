/*
 * Turns a stored Release into the ReleaseResource returned by the API. ToReleaseResource first
 * copies the scalar fields. It then fills the collections: library variable snapshot ids,
 * deduplicated selected packages, selected git resources and build information. Finally it builds
 * the link collection. The project-scoped links use the path from ToProjectPath, so for a release
 * tied to version control they address the project at the release's commit or git ref rather than
 * the bare project id.
 */
using System.Linq;
using Octopus.Core.BuildInformation;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Packages;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using Octopus.Git;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Mapping.Mappings.ReleaseMappings;

public static class ReleaseExtensionMethods
{
    public static ReleaseResource ToReleaseResource(this Release source)
    {
        var releaseResource = new ReleaseResource
        {
            Id = source.Id,
            SpaceId = source.SpaceId,
            ProjectId = source.ProjectId,
            Version = source.Version,
            ChannelId = source.ChannelId,
            ReleaseNotes = source.ReleaseNotes,
            ProjectDeploymentProcessSnapshotId = source.ProjectDeploymentProcessSnapshotId.ToLegacyStringId(),
            Assembled = source.Assembled,
            ProjectVariableSetSnapshotId = source.ProjectVariableSetSnapshotId,
            CustomFields = source.CustomFields
        };

        // The git reference is copied only when GitRef is set. A reference holding just a commit
        // leaves VersionControlReference null on the resource, although ToProjectPath below still
        // uses that commit for the project links.
        if (source.VersionControlReference?.GitRef != null)
        {
            releaseResource.VersionControlReference = new SnapshotGitReferenceResource
            {
                GitRef = source.VersionControlReference.GitRef,
                GitCommit = source.VersionControlReference.GitCommit,
                VariablesGitCommit = source.VersionControlReference.VariablesGitCommit
            };
        }

        // One snapshot id per library variable set snapshot, kept in source order.
        releaseResource.LibraryVariableSetSnapshotIds = source.LibraryVariableSetSnapshots.Select(s => s.VariableSetSnapshotId).ToList();

        // Packages are grouped by action name plus package reference name, and only the first of
        // each group is kept, in source order. For example, two entries whose keys compare equal,
        // with versions 1.0.0 then 2.0.0, yield one package at 1.0.0.
        releaseResource.SelectedPackages = source.SelectedPackages.Select(
                item => new SelectedPackage
                {
                    ActionName = item.ActionName,
                    PackageReferenceName = item.PackageReferenceName,
                    Version = item.Version
                })
            .GroupBy(p => new ActionPackageReference(p.ActionName, p.PackageReferenceName))
            .Select(g => g.First())
            .ToList();

        // Each reference must carry a GitReference. Its ref and commit are copied into a new
        // GitReferenceResource, and the reference name is set after construction.
        releaseResource.SelectedGitResources = source.SelectedGitResourceReferences
            .Select(r => new SelectedGitResource(r.ActionName, new GitReferenceResource { GitRef = r.GitReference.GitRef, GitCommit = r.GitReference.GitCommit })
            {
                GitResourceReferenceName = r.GitResourceReferenceName
            })
            .ToList();

        releaseResource.BuildInformation = source.BuildInformation.Select(b => b.ToReleasePackageVersionBuildInformationResource()).ToList();

        // API links are rooted at the release's space; the Web link below uses the web route for
        // the same space instead.
        var spaceRoutes = Route.Api.ForSpace(source.SpaceId);
        // Project-scoped links (Project, Channel, Variables) take their path from ToProjectPath,
        // so they follow the release's commit or ref when one is recorded.
        var projectRoutes = spaceRoutes.ForProject(ToProjectPath(source));
        releaseResource.Links = LinkCollection
            .Self(UrlTemplate.Resolve(spaceRoutes.Releases.Get, new { id = source.Id }))
            .Add("Project", projectRoutes.Get)
            .Add("Channel", UrlTemplate.Resolve(projectRoutes.Channels.Get, new { id = source.ChannelId }))
            .Add("Progression", UrlTemplate.Resolve(spaceRoutes.Releases.Progression, new { id = source.Id }))
            .Add("Deployments", UrlTemplate.ResolvePartial(spaceRoutes.Releases.GetDeployments, new { id = source.Id }))
            .Add("DeploymentTemplate", UrlTemplate.Resolve(spaceRoutes.Releases.DeploymentTemplate, new { id = source.Id }))
            .Add("Artifacts", UrlTemplate.Resolve(spaceRoutes.Artifacts.Index, new { releaseId = source.Id }))
            .Add("ProjectVariableSnapshot", UrlTemplate.Resolve(spaceRoutes.Variables.Get, new { id = source.ProjectVariableSetSnapshotId }))
            .Add("ProjectDeploymentProcessSnapshot", UrlTemplate.Resolve(spaceRoutes.DeploymentProcesses.GetSnapshot, new { id = source.ProjectDeploymentProcessSnapshotId }))
            .Add("Web", UrlTemplate.Resolve(Route.Web.ForSpace(source.SpaceId).Releases.Show, new { id = source.Id }))
            .Add("SnapshotVariables", UrlTemplate.Resolve(spaceRoutes.Releases.SnapshotVariables, new { id = source.Id }))
            .Add("Defects", UrlTemplate.Resolve(spaceRoutes.Defects.Index, new { id = source.Id }))
            .Add("ReportDefect", UrlTemplate.Resolve(spaceRoutes.Defects.Report, new { id = source.Id }))
            .Add("ResolveDefect", UrlTemplate.Resolve(spaceRoutes.Defects.Resolve, new { id = source.Id }))
            .Add("DeploymentPreviews", UrlTemplate.Resolve(spaceRoutes.Releases.DeploymentTenantPreviewCollection, new { id = source.Id }))
            .Add("Variables", UrlTemplate.Resolve(projectRoutes.Releases.Variables, new { id = source.Id }));

        return releaseResource;
    }

    /// <summary>
    /// Chooses the most specific path: a non-empty commit wins over a git ref, which wins over the
    /// plain project id. For example, commit "a1b2" with ref "main" gives the commit path, and an
    /// empty commit with ref "main" gives the ref path. A reference with both empty falls back to
    /// the project id path.
    /// </summary>
    public static ProjectPath ToProjectPath(Release release)
    {
        var gitRef = release.VersionControlReference;

        if (gitRef != null)
        {
            if (!string.IsNullOrEmpty(gitRef.GitCommit))
            {
                var versionedGitRef = (release.ProjectId, gitRef.GitCommit.ToGitCommit());
                return ProjectPathExtensionMethods.ToProjectPath(versionedGitRef);
            }

            if (!string.IsNullOrEmpty(gitRef.GitRef))
            {
                var versionedGitRef = (release.ProjectId, gitRef.GitRef.ToGitRef());
                return versionedGitRef.ToProjectPath();
            }
        }

        return release.ProjectId.ToProjectPath();
    }
}
