/*
 * Records what the git repository behind one application source is expected to contain at a
 * commit, namely the hashes of replaced files and the JSON patches of edited files, alongside the
 * last git sync status check. The public constructor copies the space, the application id and the
 * source's scoping ids from the application's source at the given index. ChangeExpectedState sets
 * a new target, ChangeGitSyncStatus records a check result, and StatusRequiresRefresh compares the
 * two to decide whether another check is due. None of its methods raise domain events.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Octopus.Core.Persistence.Auditing;
using Octopus.Data.Model;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Kubernetes.ArgoCD
{
    [SkipAutomaticAuditing]
    [Table("ArgoCDApplicationSourceGitState")]
    public class ArgoCDApplicationSourceGitState : Aggregate, ICanChangeSpace, IMayHaveSpace, IDocument<ArgoCDApplicationSourceGitStateId>, IAmExcludedFromAuditFilterDocumentTypes
    {
        /// <summary>
        /// These default to empty lists, so they are never null when the protected constructor is
        /// used.
        /// </summary>
        public IReadOnlyCollection<FileHash> ReplacedFiles { get; private set; } = new List<FileHash>();
        public IReadOnlyCollection<FileJsonPatch> PatchedFiles { get; private set; } = new List<FileJsonPatch>();

        protected ArgoCDApplicationSourceGitState(
            ArgoCDApplicationSourceGitStateId id,
            SpaceId spaceId,
            ProjectId projectId,
            DeploymentEnvironmentId? environmentId,
            TenantId? tenantId,
            ArgoCDApplicationId argoCDApplicationId,
            int argoCDApplicationSourceIndex,
            string commitSha)
        {
            Id = id;
            SpaceId = spaceId;
            ProjectId = projectId;
            EnvironmentId = environmentId;
            TenantId = tenantId;
            ArgoCDApplicationId = argoCDApplicationId;
            ArgoCDApplicationSourceIndex = argoCDApplicationSourceIndex;
            CommitSha = commitSha;
        }

        public ArgoCDApplicationSourceGitState(
            ArgoCDApplicationSourceGitStateId id,
            ArgoCDApplication argoCDApplication,
            int argoCDApplicationSourceIndex,
            string commitSha,
            IReadOnlyCollection<FileHash> replacedFiles,
            IReadOnlyCollection<FileJsonPatch> patchedFiles)
        {
            Id = id;
            SpaceId = argoCDApplication.SpaceId;
            ArgoCDApplicationId = argoCDApplication.Id;
            // First throws InvalidOperationException when the application has no source with this
            // index.
            var applicationSource = argoCDApplication.ApplicationSources.First(s => s.Index == argoCDApplicationSourceIndex);
            // The scoping ids are copied once. Later source changes on the application are not
            // reflected here.
            ProjectId = applicationSource.ProjectId!;
            EnvironmentId = applicationSource.EnvironmentId;
            TenantId = applicationSource.TenantId;

            ArgoCDApplicationSourceIndex = argoCDApplicationSourceIndex;
            CommitSha = commitSha;
            ReplacedFiles = replacedFiles;
            PatchedFiles = patchedFiles;
        }


        public ArgoCDApplicationSourceGitStateId Id { get; private set; }
        public SpaceId SpaceId { get; private set; }
        public ProjectId ProjectId { get; private set; }
        public DeploymentEnvironmentId? EnvironmentId { get; private set; }
        public TenantId? TenantId { get; private set; }

        [NotMapped]
        public string Name => $"{ArgoCDApplicationId.Value}-{ArgoCDApplicationSourceIndex}";

        public ArgoCDApplicationId ArgoCDApplicationId { get; private set; }
        public int ArgoCDApplicationSourceIndex { get; private set; }
        public string CommitSha { get; private set; }
        /// <summary>
        /// Until ChangeGitSyncStatus runs, this holds the enum's default value.
        /// </summary>
        public ArgoCDGitSyncStatusCode GitSyncStatusCode { get; private set; }
        public string? OctopusCommitSha { get; private set; }
        public string? ArgoCDSyncRevision { get; private set; }

        /// <summary>
        /// The recorded sync status is left untouched, so StatusRequiresRefresh returns true until
        /// a check records the new commit.
        /// </summary>
        public void ChangeExpectedState(string commitSha, IReadOnlyCollection<FileHash> replacedFiles, IReadOnlyCollection<FileJsonPatch> patchedFiles)
        {
            CommitSha = commitSha;
            ReplacedFiles = replacedFiles;
            PatchedFiles = patchedFiles;
        }

        /// <summary>
        /// Storing octopusCommitSha lets StatusRequiresRefresh tell whether this result was for the
        /// current CommitSha.
        /// </summary>
        public void ChangeGitSyncStatus(ArgoCDGitSyncStatusCode statusCode, string octopusCommitSha, string? argoCDSyncRevision)
        {
            GitSyncStatusCode = statusCode;
            OctopusCommitSha = octopusCommitSha;
            ArgoCDSyncRevision = argoCDSyncRevision;
        }

        /// <summary>
        /// For example, with CommitSha "c2" and OctopusCommitSha "c1" the result is true. Before
        /// any check, OctopusCommitSha is null, so it is also true. A null stored revision and a
        /// null argument count as equal.
        /// </summary>
        public bool StatusRequiresRefresh(string? argoCDSyncRevision)
        {
            // If the Commit we are looking for or the revision of the Source has changed from what we have the do another refresh
            // Note, some sources use a branch so the CommitSha that we expect won't change but the revision will
            return OctopusCommitSha != CommitSha || ArgoCDSyncRevision != argoCDSyncRevision;
        }

        /// <summary>
        /// Unlike ArgoCDApplication.ChangeSpaceId, this raises no modified event.
        /// </summary>
        public void ChangeSpaceId(SpaceId spaceId) => SpaceId = spaceId;
    }
}
