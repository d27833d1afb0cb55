/*
 * Builds two partial views for the shared page layout: a project menu grouped by project group,
 * and the stored upgrade availability notice. The menu narrows to the user's favourite projects
 * when any of them still match a loaded project, keeps at most twenty, and sorts them by name. The
 * upgrade document is read through the injected session under a five-minute aggressive cache.
 */
namespace Octopus.Portal.Controllers
{
    using System;
    using System.Linq;
    using System.Web.Mvc;
    using Core.Model;
    using Portal.Application;
    using Core.Model.Security;
    using Portal.ViewModels.Projects;
    using Raven.Client;

    public class MasterController : OctopusController
    {
        private readonly IDocumentSession session;

        public MasterController(IDocumentSession session)
        {
            this.session = session;
        }

        public PartialViewResult ListProjects()
        {
            var projects = session.Query<Project>().FetchAll();

            var groups = session.Query<ProjectGroup>().FetchAll();

            //get this users preferences
            var userPreferences = session.Load<UserPreferences>(UserPreferences.GetPreferenceId(OctopusPrincipal.Id));

            //show only favorites projects if the user has some
            if (userPreferences != null && userPreferences.Favorites.Count > 0)
            {
                // Favourites that match no loaded project are ignored, and if none match the full
                // list is kept, so stale favourites never leave the menu empty.
                var favoriteProjects = projects.Where(r => userPreferences.Favorites.Contains(r.Id)).ToList();

                //only show favorites if they gave some
                if (favoriteProjects.Count > 0)
                    projects = favoriteProjects;
            }

            //lets take the top 20 of the returned queries in case they had more than that number
            projects =
                projects.Take(20)
                        .OrderBy(p => p.Name)
                        .ToList();

            //group by the project group
            var statusModel = projects.Select(project => new
            {
                project,
                g =
            groups.FirstOrDefault(g => g.Id == project.ProjectGroupId)
            }).GroupBy(a => a.g, a => a.project).Select(grouping => grouping);

            // Take(20) runs before OrderBy, so the twenty kept are the first in fetched order,
            // then sorted by name. Projects whose ProjectGroupId matches no loaded group share one
            // group with a null key.
            return PartialView("ListProjects", statusModel.ToList());
        }

        public PartialViewResult ShowAvailableUpgrade()
        {
            //We're going to cache this document for a little bit and have that cache work in the background
            using (session.Advanced.DocumentStore.AggressivelyCacheFor(TimeSpan.FromMinutes(5)))
            {
                // The load sits inside the using block so the five-minute cache setting applies to
                // it; the loaded document goes straight to the view.
                var upgradeAvailability = session.Load<UpgradeAvailability>(UpgradeAvailability.SingletonId);
                return PartialView("AvailableUpgrade", upgradeAvailability);
            }
        }
    }
}
