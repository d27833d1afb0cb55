/*
 * Validates and saves a project posted from the edit form. Execute first rejects a name already
 * used by another project. It then checks permission and either loads the existing project,
 * creates a new one, or duplicates the chosen source project. Finally it copies the posted fields
 * onto the project and picks a unique slug. The list of other projects is loaded once and reused
 * for both the name check and the slug check.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Model.Security;
using Octopus.Portal.Application.Authentication;
using Octopus.Portal.Models.Shared;
using Raven.Client;

namespace Octopus.Portal.ViewModels.Projects
{
    public class SaveProjectCommand
    {
        readonly IDocumentSession session;
        public SaveProjectCommand(IDocumentSession session)
        {
            this.session = session;
        }

        public bool IsNameInUse(EditProjectPostModel model)
        {
            // Excluding the posted id lets a project keep its own name when edited.
            var otherProjects = session.Query<Project>().FetchAll().Where(p => p.Id != model.Id).ToList();
            return IsNameInUse(model.Name, otherProjects);
        }

        public Project Execute(EditProjectPostModel post)
        {
            var otherProjects = session.Query<Project>().FetchAll().Where(p => p.Id != post.Id).ToList();
            if (IsNameInUse(post.Name, otherProjects))
                throw new ValidationException(string.Format("The name {0} is already in use.", post.Name));

            Project project;
            if (post.IsExisting)
            {
                // Editing needs edit permission on that project; creating or cloning needs
                // administrator rights.
                OctopusPrincipal.Current.VerifyAuthorizedFor<ProjectEditPermission>(post.Id);
                project = session.Load<Project>(post.Id);
            }
            else
            {
                OctopusPrincipal.Current.VerifyIsOctopusAdministrator();
                if(string.IsNullOrWhiteSpace(post.CloneFromProjectId))
                    project = new Project(post.Name, post.Description);
                else
                {
                    var original = session.Load<Project>(post.CloneFromProjectId);
                    project = original.Duplicate(post.Name);
                }
            }

            // The name is set here even for new and cloned projects, so the posted value always
            // wins.
            project.Name = post.Name;
            project.ProjectGroupId = post.ProjectGroupId;
            project.Description = post.Description;
            project.IsDisabled = post.IsDisabled;
            project.Slug = SlugGenerator.GenerateSlug(project.Name, n => otherProjects.Any(p => p.Slug == n));

            session.Store(project);
            session.SaveChanges();
            return project;
        }

        static bool IsNameInUse(string name, IEnumerable<Project> otherProjects)
        {
            name = NormalizeNameForCompare(name);

            return otherProjects.Any(p => NormalizeNameForCompare(p.Name) == name);
        }

        /// <summary>
        /// This only trims and maps null to empty, so " Web " clashes with "Web" but "web" does
        /// not.
        /// </summary>
        static string NormalizeNameForCompare(string name)
        {
            return (name ?? string.Empty).Trim();
        }
    }
}
