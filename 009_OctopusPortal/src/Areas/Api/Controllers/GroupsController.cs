/*
 * Gives read-only JSON access to user groups. Groups can be filtered by the start of their name or
 * fetched by id, and each one becomes a GroupResource.
 */
using System;
using System.Linq;
using System.Web.Mvc;
using Octopus.Core.Model;
using Octopus.Core.Services;
using Octopus.Portal.Application;
using Octopus.Portal.Application.Authentication;
using Octopus.Portal.Models;
using Raven.Client;

namespace Octopus.Portal.Areas.Api.Controllers
{
    [JsonErrors, OctopusAuthorize]
    public class GroupsController : OctopusController
    {
        private readonly IDocumentSession session;

        public GroupsController(IDocumentSession session)
        {
            this.session = session;
        }

        public JsonNetResult Index(string groupName = "")
        {
            // The group name is matched as a prefix of Name inside the store query, so "Dev"
            // matches "Developers" and "DevOps".
            var groups = session.Query<Core.Model.Group>().Where(m => m.Name.StartsWith(groupName)).ToList();
            return JsonNet(groups.Select(u => GroupResource.CreateFrom(u)));
        }

        public JsonNetResult Get(string id)
        {
            // The id is passed straight to Load and the loaded document goes to
            // GroupResource.CreateFrom.
            var group = session.Load<Core.Model.Group>(id);
            return JsonNet(GroupResource.CreateFrom(group));
        }
    }
}
