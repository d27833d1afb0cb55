/*
 * Serves portal data from a RavenDB document session: JSON API controllers for users, projects,
 * releases, steps and tasks, plus administrator-only pages for the license and for permissions.
 * Each controller gets an IDocumentSession in its constructor and either loads a document by id or
 * queries a collection. Loaded documents are mapped to resource or view-model objects before being
 * returned as JSON or views. Creating a release passes a permission check, a duplicate-version
 * check, a disabled-project check and a package-coverage check, in that order, before anything is
 * stored. Every permission change is followed by Invalidate on the active user principals.
 */
using System;
using System.Linq;
using System.Web.Mvc;
using Raven.Client;
using Raven.Client.Linq;
using Octopus.Core.Model;
using Octopus.Core.Model.Security;
using Octopus.Portal.Application;
using Octopus.Portal.Application.Authentication;
using Octopus.Portal.Application.Extensions;
using Octopus.Portal.Models;
using Octopus.Portal.Areas.Configuration.Models.Licenses;
using Octopus.Portal.Areas.Configuration.Models.Permissions;
namespace Octopus.Portal.Areas.Api.Controllers
{
	[OctopusAuthorize]
	[JsonErrors]
	public class UsersController : OctopusController
	{
		readonly IDocumentSession session;
		public UsersController(IDocumentSession session)
		{
			this.session = session;
		}
		public JsonNetResult Index(string user = "")
		{
			// Matches users whose username begins with the given text and loads every match, with
			// no paging.
			var users = session.Query<User>().Where(m => m.Username.StartsWith(user)).ToList();
			return JsonNet(users.Select(UserResource.CreateFrom));
		}

		public JsonNetResult Get(string id)
		{
			var user = session.Load<User>(id);
			return JsonNet(UserResource.CreateFrom(user));
		}
	}
}
namespace Octopus.Portal.Areas.Api.Controllers
{
	[OctopusAuthorize]
	[JsonErrors]
	public class ProjectsController : OctopusController
	{
		readonly IDocumentSession session;
		public ProjectsController(IDocumentSession session)
		{
			this.session = session;
		}
		public System.Web.Mvc.ActionResult Index()
		{
			var projects = session.Query<Project>().OrderBy(x => x.Name).ToList();
			return JsonNet(projects.Select(ProjectResource.CreateFrom));
		}

		public JsonNetResult Get(string id)
		{
			var project = session.Load<Project>(id);
			return JsonNet(ProjectResource.CreateFrom(project));
		}
	}
}
namespace Octopus.Portal.Areas.Api.Controllers
{
	[JsonErrors]
	[OctopusAuthorize]
	public class ReleasesController : OctopusController
	{
		readonly IDocumentSession session;
		public ReleasesController(IDocumentSession session)
		{
			this.session = session;
		}
		public ActionResult Index(string projectId, int skip = 0, int take = 20)
		{
			var project = session.Load<Project>(projectId);
			// Waiting for non-stale results as of the last write lets releases this session just
			// stored appear in the list. Newest Assembled comes first, so skip=20, take=20 returns
			// the 21st to 40th newest releases.
			var releases = session.Query<Release>().Customize(c => c.WaitForNonStaleResultsAsOfLastWrite()).Where(r => r.ProjectId == projectId).OrderByDescending(r => r.Assembled).Skip(skip).Take(take).ToList();
			return JsonNet(releases.Select(r => ReleaseResource.CreateFrom(project, r)));
		}

		public ActionResult Get(string projectId, string id)
		{
			var project = session.Load<Project>(projectId);
			// Matching on both id and project means a release from another project is not found,
			// and First throws when nothing matches.
			var release = session.Query<Release>().Customize(c => c.WaitForNonStaleResultsAsOfLastWrite()).First(r => r.Id == id && r.ProjectId == projectId);
			return JsonNet(ReleaseResource.CreateFrom(project, release));
		}

		[LicenseComplianceFilter]
		[HttpPost]
		public JsonNetResult Add(string projectId, ReleaseResource resource)
		{
			// The permission check runs before any document is read or written.
			OctopusPrincipal.VerifyAuthorizedFor<ReleaseCreatePermission>(projectId);
			var project = session.Load<Project>(projectId);
			// Only versions equal to the requested one are fetched, so the list is empty unless
			// the version is already taken.
			var releases = session.Query<Release>().Customize(c => c.WaitForNonStaleResultsAsOfLastWrite()).Where(r => r.ProjectId == project.Id && r.Version == resource.Version).Select(r => r.Version).ToList();
			if (releases.Any(v => v == resource.Version))
			{
				// A duplicate version is reported as a validation error on the Version field.
				// Because it runs first, a disabled project with a duplicate version still gets
				// this error rather than the exception below.
				ModelState.AddModelError("Version", string.Format("Release number '{0}' has already been used for this project, please choose a different version number", resource.Version));
				return JsonNetError();
			}
			if (project.IsDisabled)
			{
				throw new InvalidOperationException(string.Format("The project '{0}' is disabled. Please re-enable it from the project settings tab in the Octopus web portal.", project.Name));
			}
			
			// A null package list becomes empty so the coverage check below can call Any on it.
			resource.SelectedPackages = resource.SelectedPackages ?? new SelectedPackage[0];
			var versioningStepIds = project.Steps.OfType<IPackageStep>().Select(s => s.Id).Distinct();
			// Every distinct package step needs a selected version. If the package steps are A and
			// B and only A is selected, missingPackages is [B] and the error names B. Selections
			// for other step ids are not rejected here.
			var missingPackages = versioningStepIds.Where(stepId => !resource.SelectedPackages.Any(selected => selected.StepId == stepId)).ToList();
			if (missingPackages.Count > 0)
			{
				ModelState.AddModelError("Packages", string.Format("Please select specify a version for the following packages: {0}", string.Join(", ", missingPackages)));
				return JsonNetError();
			}
			// Each selected package becomes a step-id/version pair handed to ReleaseBuilder.
			var release = new ReleaseBuilder(project, resource.Version, resource.SelectedPackages.Select(p => new PackageStepVersion(p.StepId, p.NuGetPackageVersion)).ToArray()).Build();
			release.ReleaseNotes = resource.ReleaseNotes;
			session.Store(release);
			// The release is committed only after every check above has passed.
			session.SaveChanges();
			return JsonNetCreated(ReleaseResource.CreateFrom(project, release));
		}

		[HttpDelete]
		public ActionResult Delete(string projectId, string id)
		{
			OctopusPrincipal.VerifyIsOctopusAdministrator();
			var release = session.Load<Release>(id);
			// A release is removed only through the project it belongs to; any other projectId
			// gives a not-found response.
			if (projectId != release.ProjectId)
			{
				return JsonNetNotFound();
			}
			// Include fetches each deployment's task with the query, so the Load calls in the loop
			// below can be served from the session.
			var relatedDeployments = session.Query<Deployment>().Include(d => d.TaskId).Where(d => d.ReleaseId == release.Id).ToList();
			foreach (var deployment in relatedDeployments)
			{
				// Each deployment's task is deleted along with the deployment, so neither outlives
				// the release.
				session.Delete<Task>(session.Load<Task>(deployment.TaskId));
				session.Delete<Deployment>(deployment);
			}
			session.Delete<Release>(release);
			return JsonNetSuccess();
		}
	}
}
namespace Octopus.Portal.Areas.Api.Controllers
{
	[OctopusAuthorize]
	[JsonErrors]
	public class StepsController : OctopusController
	{
		readonly IDocumentSession session;
		public StepsController(IDocumentSession session)
		{
			this.session = session;
		}
		public JsonNetResult Index(string projectId)
		{
			var project = session.Load<Project>(projectId);
			// Steps whose resource comes back null are left out of the result.
			var resources = project.Steps.Select(s => StepResource.CreateFrom(project, s)).Where(s => s != null);
			return JsonNet(resources);
		}

		public JsonNetResult Get(string projectId, string id)
		{
			var project = session.Load<Project>(projectId);
			// First throws when the project has no step with this id.
			var step = project.Steps.First(s => s.Id == id);
			return JsonNet(StepResource.CreateFrom(project, step));
		}
	}
}
namespace Octopus.Portal.Areas.Api.Controllers
{
	[OctopusAuthorize]
	[JsonErrors]
	public class TasksController : OctopusController
	{
		readonly IDocumentSession session;
		public TasksController(IDocumentSession session)
		{
			this.session = session;
		}
		public JsonNetResult Index(int skip = 0, int take = 20)
		{
			// Tasks are paged newest QueueTime first, 20 at a time by default.
			var tasks = session.Query<Task>().OrderByDescending(t => t.QueueTime).Skip(skip).Take(take).ToList();
			return JsonNet(tasks.Select(t => TaskResource.CreateFrom(t)));
		}

		public JsonNetResult Get(string id)
		{
			var task = session.Load<Task>(id);
			return JsonNet(TaskResource.CreateFrom(task));
		}
	}
}
namespace Octopus.Portal.Areas.Configuration.Controllers
{
	[OctopusAuthorize(RestrictToAdministratorsOnly = true)]
	public class LicensesController : OctopusController
	{
		readonly IDocumentSession session;
		readonly ISaveLicenseCommand command;

		public LicensesController(IDocumentSession session, ISaveLicenseCommand command)
		{
			this.session = session;
			this.command = command;
		}

		public ActionResult Index()
		{
			return RedirectToAction("Edit");
		}

		public ActionResult Edit()
		{
			// The license is stored under one fixed document id; when none exists, the form opens
			// with the free version selected and no license text.
			var license = session.Load<License>("license/current");
			
			var model = new EditLicensePostModel();
			if (license != null)
			{
				model.UseFreeVersion = false;
				model.LicenseText = license.LicenseText;
			}
			else
			{
				model.UseFreeVersion = true;
				model.LicenseText = null;
			}

			return View(model);
		}

		[HttpPost]
		[ValidateAntiForgeryToken]
		[ValidateInput(false)]
		public ActionResult Edit(EditLicensePostModel model)
		{
			if (!ModelState.IsValid)
			{
				// Invalid input re-renders the form instead of saving.
				return View();
			}
			// Saving is delegated to the injected command; the redirect that follows means a
			// browser refresh does not resubmit the form.
			command.Execute(model);
			TempData.FlashSuccess("Your license settings have been saved.");
			return RedirectToAction("Edit");
		}
	}
}
namespace Octopus.Portal.Areas.Configuration.Controllers
{
	[OctopusAuthorize(RestrictToAdministratorsOnly = true)]
	public class PermissionsController : OctopusController
	{
		readonly IDocumentSession session;
		readonly IActiveUserPrincipals activeUserPrincipals;

		public PermissionsController(IDocumentSession session, IActiveUserPrincipals activeUserPrincipals)
		{
			this.session = session;
			this.activeUserPrincipals = activeUserPrincipals;
		}

		public ViewResult Index()
		{
			// The index is built for the global permission set.
			var model = new IndexModelBuilder(session).CreateFrom(PermissionSet.GlobalId);
			return View(model);
		}

		public JsonNetResult PermissionDetails()
		{
			var data = PermissionTypeMap.GetPermissionInformation();
			return JsonNet(new { data });
		}

		public ViewResult Edit(string id)
		{
			var model = new EditPermissionViewModelBuilder(session).CreateFrom(id);
			return View(model);
		}

		[HttpPost]
		[ValidateAntiForgeryToken]
		public ActionResult Edit(EditPermissionViewModel model)
		{
			if (!ModelState.IsValid)
			{
				// Rebuilding fills in the parts of the view model that are not posted back, so the
				// form can be shown again with its errors.
				return View(new EditPermissionViewModelBuilder(session).Rebuild(model));
			}
			new SavePermissionCommand(session).Execute(model);
			TempData.FlashSuccess("The permission has been saved");
			// Invalidation follows the save so active principals are refreshed with the new rules.
			activeUserPrincipals.Invalidate();
			return RedirectToAction("Index");
		}

		public ViewResult Test()
		{
			var model = new TestPermissionViewModelBuilder(session).Create();
			return View(model);
		}

		[HttpPost]
		public ViewResult Test(TestPermissionViewModel model)
		{
			// The result is computed from the posted model, then attached to a rebuilt model so
			// the page shows the inputs together with the outcome.
			var result = new TestPermissionCommand(session).Execute(model);
			model = new TestPermissionViewModelBuilder(session).Rebuild(model);
			model.Result = result;
			return View(model);
		}

		[HttpPost]
		[ValidateAntiForgeryToken]
		public JsonResult Sort(string[] ids)
		{
			// The order of the posted ids is passed as-is to the sort command, and principals are
			// invalidated after it runs.
			new SortPermissionsCommand(session).Execute(ids);
			activeUserPrincipals.Invalidate();
			return Json("OK");
		}

		[HttpPost]
		[ValidateAntiForgeryToken]
		public ActionResult Delete(string id)
		{
			// Deleting is followed by the same principal invalidation as saving and sorting.
			new DeletePermissionCommand(session).Execute(id);
			activeUserPrincipals.Invalidate();
			return RedirectToAction("Index");
		}
	}
}
