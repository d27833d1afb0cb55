/*
 * Returns the API's root document: which application and version is running and on what operating
 * system. It also gives links to the entry point of each main resource collection, so clients can
 * find those endpoints by link instead of building URLs themselves.
 */
using System;
using System.Web.Mvc;
using Octopus.Core.Extensions;
using Octopus.Portal.Application;
using Octopus.Portal.Application.Authentication;
using Octopus.Portal.Models;

namespace Octopus.Portal.Areas.Api.Controllers
{
    [JsonErrors, OctopusAuthorize]
    public class HomeController : OctopusController
    {
        public ActionResult Index()
        {
            var resource = new RootResource();
            resource.Application = "Octopus";
            // The reported version is the file version of the assembly that holds this controller.
            resource.Version = typeof(HomeController).Assembly.GetFileVersion();
            resource.ApiVersion = "2.0.0";
            resource.OperatingSystem = Environment.OSVersion.VersionString;

            // The collection starts from the root's own URL, and each added link points at the
            // Index action of another controller resolved by the routing system.
            resource.Links = new LinkCollection(Url.Action("Index", "Home"));
            resource.Links.Add("Environments", Url.Action("Index", "Environments"));
            resource.Links.Add("Machines", Url.Action("Index", "Machines"));
            resource.Links.Add("Projects", Url.Action("Index", "Projects"));
            resource.Links.Add("Feeds", Url.Action("Index", "Feeds"));
            resource.Links.Add("Tasks", Url.Action("Index", "Tasks"));

            return JsonNet(resource);
        }
    }
}
