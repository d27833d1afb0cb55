/*
 * Reads projects from the document store and picks out those kept in Git. One method returns the
 * Git persistence settings of every such project, and the other returns the projects whose Git
 * credentials point at a given shared credential.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Octopus.Core.Extensions;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace Octopus.Core.Git
{
    /// <summary>
    /// Git project data access layer.
    /// </summary>
    public class GitProjectData : IGitProjectData
    {
        readonly IDocumentStore<Project, string> projectStore;

        public GitProjectData(IDocumentStore<Project, string> projectStore)
        {
            this.projectStore = projectStore;
        }

        public async Task<IReadOnlyList<GitPersistenceSettings>> PersistenceSettingsForAllVersionControlledProjects(CancellationToken cancellationToken)
        {
            // Every project is loaded into memory before filtering, and an empty store gives an
            // empty list.
            var projects = await projectStore.Query().ToListAsync(cancellationToken);

            // OfType drops projects whose settings are null or of any non-Git type, so the list
            // can be shorter than the project count.
            return projects.Select(p => p.PersistenceSettings).OfType<GitPersistenceSettings>().ToList();
        }

        public async Task<IReadOnlyList<Project>> ProjectsUsingSharedCredential(GitCredentialId id, bool withAllPermissions, CancellationToken cancellationToken)
        {
            // The conditional only picks which store view to query; both branches then load all
            // projects and filter them in memory.
            var projects = await (withAllPermissions ? projectStore.AsUserWithAllPermissions() : projectStore).Query().ToListAsync(cancellationToken);

            // Matching uses value equality against a credential reference built from the id.
            // withAllPermissions bypasses project access scoping, as the interface describes.
            return projects.Where(p => p.PersistenceSettings is GitPersistenceSettings gitSettings
                                       && gitSettings.Credentials.Equals(new ReferenceGitRepositoryAccessCredential(id)))
                           .ToList();
        }
    }
}
