/*
 * Registers the lowercase routes of the Api area: a few fixed paths first, then six verb-mapped
 * routes per resource path, and finally a catch-all "api/{controller}" route that defaults to
 * Home. Registration order matters because routing takes the first route that matches.
 */
using System.Web.Mvc;
using System.Web.Routing;
using Octopus.Portal.Application.Routing;

namespace Octopus.Portal.Areas.Api
{
    public class ApiAreaRegistration : AreaRegistration
    {
        public override string AreaName
        {
            get
            {
                return "Api";
            }
        }

        public override void RegisterArea(AreaRegistrationContext context)
        {
            // These fixed routes come before the resource routes; otherwise, for example, GET
            // api/feeds/f1/packages/notes would match the packages "{id}" route as Get with id
            // "notes".
            context.MapRouteLowercase("FeedNotes",
                "api/feeds/{feedId}/packages/notes",
                new { Controller = "Packages", Action = "notes" });

            context.MapRouteLowercase("FeedVersions",
                "api/feeds/{feedId}/packages/versions",
                new { Controller = "Packages", Action = "versions" });

            context.MapRouteLowercase("ProjectGroupProjects",
                "api/projectgroups/{id}/projects",
                new { controller = "ProjectGroups", Action = "Projects" });

            context.MapRouteLowercase("EnvironmentMachines",
                "api/environments/{id}/machines",
                new { controller = "Environments", Action = "Machines" });

            context.MapRouteLowercase("MostRecentDeployments",
                "api/projects/{projectId}/most-recent-deployment/{environmentId}",
                new { Controller = "Deployments", Action = "GetMostRecent", type = "" });

            context.MapRouteLowercase("VariableNames", 
                "api/variables/names/{projectId}",
                new { Controller = "Variables", Action = "Names"});

            MapRestfulRoutes("API120", context, "api/projects/{projectId}/releases", "Releases");
            MapRestfulRoutes("API140", context, "api/projects/{projectId}/releases/{releaseId}/Deployments", "Deployments");
            MapRestfulRoutes("API160", context, "api/projects/{projectId}/variables", "Variables");
            MapRestfulRoutes("API180", context, "api/projects/{projectId}/steps", "Steps");
            MapRestfulRoutes("API220", context, "api/feeds/{feedId}/packages", "Packages");

            // Registered last, so it only sees requests that no earlier route matched.
            MapRestfulRoutes("API900", context, "api/{controller}", "Home");
        }

        static void MapRestfulRoutes(string id, AreaRegistrationContext context, string path, string controller)
        {
            // Route names are the prefix plus 1 to 6, e.g. "API1201" through "API1206".
            context.MapRouteLowercase(id + "1", path, new { Action = "Index", Controller = controller }, new { httpMethod = new HttpVerbConstraint("GET") });
            context.MapRouteLowercase(id + "2", path, new { Action = "Add", Controller = controller }, new { httpMethod = new HttpVerbConstraint("POST") });
            // Under GET, PUT or DELETE, a single trailing segment is always taken as {id} before
            // the {action} route below can see it.
            context.MapRouteLowercase(id + "3", path + "/{id}", new { Action = "Get", Controller = controller }, new { httpMethod = new HttpVerbConstraint("GET") });
            context.MapRouteLowercase(id + "4", path + "/{id}", new { Action = "Edit", Controller = controller }, new { httpMethod = new HttpVerbConstraint("PUT") });
            context.MapRouteLowercase(id + "5", path + "/{id}", new { Action = "Delete", Controller = controller }, new { httpMethod = new HttpVerbConstraint("DELETE") });
            // This route has no verb constraint, so it serves the remaining cases, e.g. POST
            // api/projects/p1/releases/archive reaches the "archive" action of the Releases
            // controller.
            context.MapRouteLowercase(id + "6", path + "/{action}", new { Controller = controller });
        }
    }
}
