/*
 * Creates or updates a project document. A name already used by another project is rejected first,
 * and then permission is checked: edit rights for an existing project, administrator rights for a
 * new one. Name, description and a slug unique among the other projects are set, and the project
 * is stored and saved in one session. IsNameInUse offers the same duplicate check on its own.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Octopus.Core.Model;
using Octopus.Core.Model.Security;
using Octopus.Portal.Application;
using Octopus.Portal.Application.Authentication;
using Raven.Client;

namespace Octopus.Portal.Models.Projects
{
    public class SaveProjectCommand
    {
        private readonly IDocumentSession session;

        public SaveProjectCommand(IDocumentSession session)
        {
            this.session = session;
        }

        public bool IsNameInUse(EditProjectPostModel model)
        {
            // The project being edited is excluded, so keeping its own name is not reported as a
            // clash.
            var otherProjects = session.Query<Project>().FetchAll().Where(p => p.Id != model.Id).ToList();
            return IsNameInUse(model.Name, otherProjects);
        }

        public Project Execute(EditProjectPostModel post)
        {
            var otherProjects = session.Query<Project>().FetchAll().Where(p => p.Id != post.Id).ToList();
            // The name check runs before any permission check or load, so a duplicate name is
            // reported even to a caller who lacks rights.
            if (IsNameInUse(post.Name, otherProjects))
                throw new ValidationException(string.Format("The name {0} is already in use.", post.Name));

            Project project;
            if (post.IsExisting)
            {
                OctopusPrincipal.Current.VerifyAuthorizedFor<ProjectEditPermission>(post.Id);
                project = session.Load<Project>(post.Id);
            }
            else
            {
                OctopusPrincipal.Current.VerifyIsOctopusAdministrator();
                project = new Project(post.Name, post.Description);
            }

            project.Name = post.Name;
            project.Description = post.Description;
            // The slug is rebuilt from the name on every save, and candidates are checked only
            // against other projects, so this project's current slug never counts as taken.
            project.Slug = SlugGenerator.GenerateSlug(project.Name,
                                                      n => (otherProjects).Any(p => p.Slug == n));
            session.Store(project);
            session.SaveChanges();

            return project;
        }

        /// <summary>
        /// Names match after trimming only; case still matters, so "Web " equals "Web" but "web"
        /// does not, and null is treated as empty.
        /// </summary>
        private static bool IsNameInUse(string name, IEnumerable<Project> otherProjects)
        {
            name = NormalizeNameForCompare(name);
            return otherProjects.Any(p=>NormalizeNameForCompare(p.Name) == name);
        }
        
        private static string NormalizeNameForCompare(string name)
        {
            return (name ?? string.Empty).Trim();
        }
    }
}
