/*
 * Handles the project pages: the grouped list, details, create, edit and clone, the
 * disabled-project notice, deletion, and the per-project menu partial. Reads go through the
 * injected document session, builders shape the view models, and SaveProjectCommand and
 * DeleteProjectCommand do the writes. Create and edit share one form and one model. An existing
 * project renders the Edit view and any other renders Create, both on first display and after
 * failed validation.
 */
namespace Octopus.Portal.Controllers
{
    using System.Linq;
    using System.Web.Mvc;
    using Core.Model;
    using Core.Model.Security;
    using Portal.Application;
    using Portal.Application.Authentication;
    using Portal.Application.Extensions;
    using Raven.Client;
    using ViewModels.Projects;

    [OctopusAuthorize]
    public class ProjectsController : OctopusController
    {
        private readonly IDocumentSession session;

        public ProjectsController(IDocumentSession session)
        {
            this.session = session;
        }

        public ActionResult Index()
        {
            // Each list query goes through WaitForAges before FetchAll, and the builder gets
            // groups, projects, environments, retention policies and preferences together.
            var projects = session.Query<Project>().WaitForAges().FetchAll();
            var groups = session.Query<ProjectGroup>().WaitForAges().FetchAll();
            // The preferences document id is derived from the principal's id; Load yields null
            // when none is stored, and that null goes to the builder as is.
            var userPreferences = session.Load<UserPreferences>(UserPreferences.GetPreferenceId(OctopusPrincipal.Id));
            var environments = session.Query<DeploymentEnvironment>().WaitForAges().FetchAll();
            var retentionPolicies = session.Query<RetentionPolicy>().WaitForAges().FetchAll();
            var model = new ProjectListModelBuilder().CreateFrom(groups, projects, environments, retentionPolicies, userPreferences);
            return View(model);
        }

        public ActionResult Show(string slug)
        {
                var project = session.LoadProjectBySlug(slug);
                var model = new ProjectDetailsModelBuilder(session).CreateFrom(project);
                return View(model);

        }

        public ActionResult Edit(string slug, string defaultGroupId = null, string cloneProjectId = null)
        {
            var builder = new EditProjectViewModelBuilder(session);
            // A blank slug means a new project, so no lookup is made and the builder gets null
            // along with the optional default group and clone source.
            var project = string.IsNullOrWhiteSpace(slug) ? null : session.LoadProjectBySlug(slug);
            var model = builder.CreateFrom(project, defaultGroupId, cloneProjectId);
            return View(model.IsExisting ? "Edit" : "Create", model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Edit(EditProjectViewModel model)
        {
            var saveCommand = new SaveProjectCommand(session);
            // The name check runs before the ModelState test, so a duplicate name becomes an error
            // on the Name field next to any other validation errors.
            if (saveCommand.IsNameInUse(model))
            {
                ModelState.AddModelError("Name", "A project with this name already exists.");
            }

            if (!ModelState.IsValid)
            {
                var builder = new EditProjectViewModelBuilder(session);
                // Rebuild fills the posted model in place, and that same model is rendered again.
                builder.Rebuild(model);
                return View(model.IsExisting ? "Edit" : "Create", model);
            }

            var project = saveCommand.Execute(model);

            // Only the flash text differs between a clone and a plain save.
            if (model.IsClone)
            {
                TempData.FlashSuccess("The project has been cloned");                
            }
            else
            {
                TempData.FlashSuccess("The project has been saved");    
            }
            // An existing project returns to its Show page using the slug of the saved project;
            // any other save goes to the project list.
            if (model.IsExisting)
            {
                return RedirectToAction("Show", new {project.Slug});
            }

            return RedirectToAction(model.IsExisting ? "Show" : "Index");
        }

        public ActionResult Disabled(string slug)
        {
            var project = session.LoadProjectBySlug(slug);
            var resource = Octopus.Portal.Models.ProjectResource.CreateFrom(project);
            return View(resource);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Delete(string id)
        {
            // Deletion is by document id, not slug.
            new DeleteProjectCommand(session).Execute(id);

            TempData.FlashSuccess("The project has been deleted");

            return RedirectToAction("Index", "Projects", new {});
        }

        public PartialViewResult Menu(string id, string currentTab)
        {
            var project = session.Load<Project>(id);
            // Every environment is fetched so the variables permission can be tested per
            // environment.
            var environments = session.Query<DeploymentEnvironment>().FetchAll();

            var model = new MenuViewModel
            {
                CurrentTab = currentTab,
                Project = Octopus.Portal.Models.ProjectResource.CreateFrom(project),
                CanEditSettings = OctopusPrincipal.IsAuthorizedFor<ProjectEditPermission>(project.Id),
                CanViewVariables = environments.Any(e => OctopusPrincipal.IsAuthorizedFor<VariablesViewPermission>(project.Id, e.Id))
            };
            return PartialView(model);
        }
    }
}
