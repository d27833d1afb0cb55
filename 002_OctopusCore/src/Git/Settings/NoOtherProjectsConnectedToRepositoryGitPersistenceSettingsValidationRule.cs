/*
 * Rejects settings that point at a repository URL and base path already used by another project,
 * in any space. Matching runs over every project and ignores the current user's permissions. A
 * second, permission-filtered query then decides which of the matches may be named in the error,
 * and the rest are only counted. The single error message therefore names only projects the user
 * can see.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Security.Permissions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Shared.Util;

namespace Octopus.Core.Git.Settings
{
    public class NoOtherProjectsConnectedToRepositoryGitPersistenceSettingsValidationRule : IGitPersistenceSettingsValidationRule
    {
        readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;

        public NoOtherProjectsConnectedToRepositoryGitPersistenceSettingsValidationRule(IReadOnlyDocumentStore<Project, string> projectDocumentStore)
        {
            this.projectDocumentStore = projectDocumentStore;
        }

        public bool IsValid(Project project, GitPersistenceSettingsResource settings, out List<string> errors)
        {
            errors = new List<string>();

            // Check all projects regardless of whether the user has access to see them - this needs to return DIRTY results
            var allProjectsConfiguredToThisGitPath = projectDocumentStore.ForAllSpacePartitions().AsUserWithAllPermissions().WithFullTableCache()
                                                                         .Query().ToList()
                                                                         .Where(otherProject =>
                                                                         {
                                                                             // The project being edited is excluded by Id, and
                                                                             // only Git-stored projects are compared; this
                                                                             // filtering runs in memory after the whole table is
                                                                             // loaded.
                                                                             if (project.Id != otherProject.Id && otherProject.PersistenceSettings is GitPersistenceSettings otherSettings)
                                                                             {
                                                                                 return GitPersistenceSettingsAreConfiguredToTheSameLocation(otherSettings, settings);
                                                                             }

                                                                             return false;
                                                                         })
                                                                         .ToList();

            if (allProjectsConfiguredToThisGitPath.Any())
            {
                // And check only the projects that the user has access to see
                var projectsTheUserCanAccess = projectDocumentStore.WithFullTableCache().Query().ToList()
                                                                   .Where(visibleProject => allProjectsConfiguredToThisGitPath.Select(p => p.Id).Contains(visibleProject.Id))
                                                                   .ToList();
                // Both lists are passed so the message can name visible projects and count the
                // others.
                errors.Add(GetErrorMessageForProjectsThatAreAlreadyBoundToRepository(allProjectsConfiguredToThisGitPath, projectsTheUserCanAccess));
                return false;
            }

            return true;
        }

        public string GetErrorMessageForProjectsThatAreAlreadyBoundToRepository(IList<Project> allProjects, IList<Project> projectsTheUserCanSee)
        {
            var visibleProjects = projectsTheUserCanSee.Select(p => p.Name).ToList();

            // Visible projects are a subset of all matches, so the difference is the hidden count.
            // With 3 matches and only Alpha visible, hidden is 2 and the list becomes Alpha plus
            // "2 other" and the pluralised word; with none visible, "other " is dropped.
            var hiddenProjectCount = allProjects.Count - visibleProjects.Count;
            var hasExistingProjects = visibleProjects.Count > 0;
            if (hiddenProjectCount > 0)
            {
                visibleProjects.Add($"{hiddenProjectCount} {(hasExistingProjects ? "other " : "")}" + "project".Plural(hiddenProjectCount));
            }

            return $"The specified repository and directory are already in use in {visibleProjects.ReadableJoin("and")}";
        }

        bool GitPersistenceSettingsAreConfiguredToTheSameLocation(GitPersistenceSettings existingSettings, GitPersistenceSettingsResource newSettings)
        {
            // Both URL and base path compare without regard to case, so values differing only in
            // case still clash; an incoming null base path never matches.
            return existingSettings.Url.Equals(newSettings.Url, StringComparison.InvariantCultureIgnoreCase) &&
                   existingSettings.BasePath.Value.Equals(newSettings.BasePath?.Value, StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
