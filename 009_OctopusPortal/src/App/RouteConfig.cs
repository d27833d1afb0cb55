/*
 * Builds the URL routing table for the portal: favicon routes, project pages nested under a
 * project slug and release version, then a generic controller/action/id fallback. Routing tries
 * entries in the order added and takes the first match. Literal segments such as edit, create or
 * delete are therefore registered before patterns whose parameter would also accept that word.
 */
using System.Web.Mvc;
using System.Web.Routing;
using Octopus.Portal.Application.Routing;

namespace Octopus.Portal.App
{
    public class RouteConfig
    {
        public static void RegisterRoutes(RouteCollection routes)
        {
            // Lets requests for .axd handlers bypass MVC routing so the handlers serve them
            // directly.
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");

            // Serves the favicon through the Resource controller, passing the file path and
            // content type as route values.
            routes.MapRouteLowercase(
                name: "FaviconIco",
                url: "favicon.ico",
                defaults: new { controller="Resource", action="Index", path="~/Content/Images/Favicon.ico", mimeType="image/vnd.microsoft.icon" }
            );
            
            routes.MapRouteLowercase(
                name: "FaviconPng",
                url: "favicon.png",
                defaults: new { controller = "Resource", action = "Index", path = "~/Content/Images/Favicon.png", mimeType = "image/png" }
            );
            
            // The URL has no {id} segment, so the id default is only supplied as an extra route
            // value.
            routes.MapRouteLowercase(
                name: "ProjectEdit",
                url: "projects/{slug}/edit",
                defaults: new { controller="Projects", action="Edit", id=UrlParameter.Optional },
                namespaces: new[] { "Octopus.Portal.Controllers" }
            );

            // Must stay ahead of ProjectShow, which would otherwise match projects/edit as
            // projects/{slug} with slug "edit"; here the Edit action is reached with no slug.
            routes.MapRouteLowercase(
                name: "ProjectCreate",
                url: "projects/edit",
                defaults: new { controller="Projects", action="Edit" },
                namespaces: new[] { "Octopus.Portal.Controllers" }
            );

            routes.MapRouteLowercase(
                name: "ProjectDelete",
                url: "projects/delete",
                defaults: new { controller = "Projects", action = "Delete" },
                namespaces: new[] { "Octopus.Portal.Controllers" }
            );

            routes.MapRouteLowercase(
                name: "ProjectDisabled",
                url: "projects/{slug}/disabled",
                defaults: new { controller="Projects", action="Disabled", id=UrlParameter.Optional },
                namespaces: new[] { "Octopus.Portal.Controllers" }
            );
            
            // {action} defaults to Index and {id} is optional, so projects/web/steps resolves to
            // Steps.Index and projects/web/steps/edit/5 to action edit with id 5.
            routes.MapRouteLowercase(
                name: "ProjectSteps",
                url: "projects/{slug}/steps/{action}/{id}",
                defaults: new { controller="Steps", action="Index", id=UrlParameter.Optional },
                namespaces: new[] { "Octopus.Portal.Controllers" }
            );

            routes.MapRouteLowercase(
                name: "ProjectVariables",
                url: "projects/{slug}/variables/{action}/{id}",
                defaults: new { controller="Variables", action="Index", id=UrlParameter.Optional },
                namespaces: new[] { "Octopus.Portal.Controllers" }
            );

            // Registered ahead of ProjectDeploymentShow, which would otherwise read create as a
            // deployment id.
            routes.MapRouteLowercase(
                name: "ProjectDeploymentCreate",
                url: "projects/{slug}/releases/{releaseVersion}/deployments/create",
                defaults: new { controller="Deployments", action="Create" },
                namespaces: new[] { "Octopus.Portal.Controllers" }
            );

            routes.MapRouteLowercase(
                name: "ProjectDeploymentShow",
                url: "projects/{slug}/releases/{releaseVersion}/deployments/{id}",
                defaults: new { controller="Deployments", action="Show" },
                namespaces: new[] { "Octopus.Portal.Controllers" }
            );

            // A trailing {action} with a default is optional, so this pattern also matches URLs
            // without it, but ProjectDeploymentShow is registered first and takes those.
            routes.MapRouteLowercase(
                name: "ProjectDeploymentAction",
                url: "projects/{slug}/releases/{releaseVersion}/deployments/{id}/{action}",
                defaults: new { controller="Deployments", action="Show" },
                namespaces: new[] { "Octopus.Portal.Controllers" }
            );

            // Must precede ProjectReleaseAction, which would otherwise send
            // projects/web/releases/1.0/deployments to the Releases controller with action
            // deployments.
            routes.MapRouteLowercase(
                name: "ProjectDeployments",
                url: "projects/{slug}/releases/{releaseVersion}/deployments",
                defaults: new { controller="Deployments", action="Index" },
                namespaces: new[] { "Octopus.Portal.Controllers" }
            );


            // The literal edit segment is tried before ProjectReleaseShow, so
            // projects/web/releases/edit opens Edit with no releaseVersion rather than showing a
            // release named edit.
            routes.MapRouteLowercase(
                name: "ProjectReleaseEdit",
                url: "projects/{slug}/releases/edit/{releaseVersion}",
                defaults: new { controller="Releases", action="Edit", releaseVersion=UrlParameter.Optional },
                namespaces: new[] { "Octopus.Portal.Controllers" }
            );
            routes.MapRouteLowercase(
                name: "ProjectReleases",
                url: "projects/{slug}/releases",
                defaults: new { controller="Releases", action="Index", id=UrlParameter.Optional },
                namespaces: new[] { "Octopus.Portal.Controllers" }
            );

            routes.MapRouteLowercase(
                name: "ProjectReleaseShow",
                url: "projects/{slug}/releases/{releaseVersion}",
                defaults: new { controller="Releases", action="Show" },
                namespaces: new[] { "Octopus.Portal.Controllers" }
            );

            // As with ProjectDeploymentAction, the defaulted {action} lets the shorter form match
            // too; ProjectReleaseShow, added earlier, handles that case.
            routes.MapRouteLowercase(
                name: "ProjectReleaseAction",
                url: "projects/{slug}/releases/{releaseVersion}/{action}",
                defaults: new { controller="Releases", action="Show" },
                namespaces: new[] { "Octopus.Portal.Controllers" }
            );

            routes.MapRouteLowercase(
                name: "ProjectShow",
                url: "projects/{slug}",
                defaults: new { controller="Projects", action="Show", id=UrlParameter.Optional },
                namespaces: new[] { "Octopus.Portal.Controllers" }
            );

            routes.MapRouteLowercase(
                name: "ProjectList",
                url: "projects",
                defaults: new { controller="Projects", action="Index", id=UrlParameter.Optional },
                namespaces: new[] { "Octopus.Portal.Controllers" }
            );

            // Catch-all for every other URL; with all parts defaulted, the site root goes to
            // Dashboard.Index. The namespaces list makes controllers in Octopus.Portal.Controllers
            // preferred over same-named ones elsewhere.
            routes.MapRouteLowercase(
                name: "Default",
                url: "{controller}/{action}/{id}",
                defaults: new { area = "", controller = "Dashboard", action = "Index", id = UrlParameter.Optional },
                namespaces: new[] { "Octopus.Portal.Controllers" }
            );
        }
    }
}
