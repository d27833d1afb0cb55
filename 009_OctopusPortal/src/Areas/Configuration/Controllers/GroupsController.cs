/*
 * Handles administrator-only management of groups: listing them, creating and renaming them,
 * deleting them, and changing the users and child groups each one holds. Every action works on
 * documents through one injected session, and after any saved change it calls
 * activeUserPrincipals.Invalidate. Adding or removing child groups also recomputes the
 * GroupAncestry document from all groups. Form posts redirect with a flash message, while AddUser
 * and AddGroup answer with JSON.
 */
using System;
using System.Linq;
using System.Web.Mvc;
using Octopus.Core.Model;
using Octopus.Portal.Application;
using Octopus.Portal.Application.Authentication;
using Octopus.Portal.Application.Extensions;
using Octopus.Portal.Areas.Configuration.Models.Groups;
using Octopus.Portal.Models;
using Raven.Client;
using Raven.Client.Linq;
using Raven.Abstractions.Extensions;

namespace Octopus.Portal.Areas.Configuration.Controllers
{
    [OctopusAuthorize(RestrictToAdministratorsOnly = true)]
    public class GroupsController : OctopusController
    {
        readonly IDocumentSession session;
        /// <summary>
        /// Invalidated after every saved change to groups or their membership, always after
        /// SaveChanges has run.
        /// </summary>
        readonly IActiveUserPrincipals activeUserPrincipals;

        public GroupsController(IDocumentSession session, IActiveUserPrincipals activeUserPrincipals)
        {
            this.session = session;
            this.activeUserPrincipals = activeUserPrincipals;
        }

        public ActionResult Index(int skip = 0)
        {
            var model = session.Query<Group>().OrderBy(g => g.CanBeDeleted).OrderBy(g => g.Name).ToList();
            return View(new GroupsModel(model));
        }

        public ActionResult Edit(string id = null)
        {
            EditGroupModel model;
            // A blank or whitespace id means a new group, so the form starts empty.
            if (string.IsNullOrWhiteSpace(id))
            {
                model = new EditGroupModel();
            }
            else
            {
                var group = session.Load<Group>(id);
                // Loading by a list of ids yields null for any id with no document, so references
                // to deleted users or groups are dropped before reaching the view.
                var childGroups = session.Load<Group>(group.ChildGroups).Where(m => m != null);
                var selectedUsers = session.Load<User>(group.Users).Where(m => m != null);

                model = EditGroupModel.CreateFrom(group, selectedUsers.Select(UserResource.CreateFrom).ToList(), childGroups.Select(GroupModel.CreateFrom).ToList());
            }
            return View(model);
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult Edit(EditGroupModel model)
        {
            if (!ModelState.IsValid)
            {
                return View(model);
            }

            // For an existing group only the name is changed on the stored document; its users and
            // child groups are left as they are.
            var group = model.IsExisting ? session.Load<Group>(model.Id) : new Group(model.Name);
            group.Name = model.Name;
            session.Store(group);
            session.SaveChanges();

            TempData.FlashSuccess("The group has been added.");
            activeUserPrincipals.Invalidate();
            
            return RedirectToAction("Index");
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult Delete(string id)
        {
            var group = session.Load<Group>(id);
            session.Delete(group);
            session.SaveChanges();
            TempData.FlashSuccess("The group has been deleted.");
            activeUserPrincipals.Invalidate();
            
            return RedirectToAction("Index");
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult AddUser(string groupId, string username)
        {
            var group = session.Load<Group>(groupId);

            // Users are matched by exact username. A miss adds a model error under Username and
            // returns it as a JSON error rather than throwing.
            var user = session.Query<User>().FirstOrDefault(u => u.Username == username);
            if (user == null)
            {
                ModelState.AddModelError("Username", string.Format("Unable to find a user with username '{0}'", username));
                return base.JsonNetError();
            }

            // Adding a user who is already a member does nothing and still returns 200, so
            // repeating the call has no further effect.
            if (!group.Users.Contains(user.Id))
            {
                group.Users.Add(user.Id);
                session.SaveChanges();
                activeUserPrincipals.Invalidate();
            }
            
            return new JsonNetResult(200);
        }

        [HttpPost, ValidateAntiForgeryToken, JsonErrors]
        public JsonNetResult AddGroup(string groupId, string groupName)
        {
            var group = session.Load<Group>(groupId);

            var groupToAdd = session.Query<Group>().FirstOrDefault(g => g.Name == groupName);
            if (groupToAdd == null)
            {
                ModelState.AddModelError("GroupName", string.Format("Unable to find a group named '{0}'", groupName));
                return JsonNetError();
            }

            // The child is skipped when it is already listed or when it is the group itself, so a
            // group never directly contains itself.
            if (!group.ChildGroups.Contains(groupToAdd.Id) && group.Id != groupToAdd.Id)
            {
                group.ChildGroups.Add(groupToAdd.Id);

                var allGroups = session.Query<Group>().ToList();
                // A new GroupAncestry is made when none exists yet; after the rebuild it is stored
                // under its fixed SingletonId.
                var ancestry = session.Load<GroupAncestry>(GroupAncestry.SingletonId) ?? new GroupAncestry();
                ancestry.Rebuild(allGroups);
                session.Store(ancestry, GroupAncestry.SingletonId);

                session.SaveChanges();
                activeUserPrincipals.Invalidate();
            }

            return JsonNetSuccess();
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult RemoveSelected(string id, string[] selection)
        {
            // With no boxes ticked, selection binds as null, so an empty array lets the checks and
            // loop run zero times.
            selection = selection ?? new string[0];
            var group = session.Load<Group>(id);

            // In the administrators group, a selection that includes the current principal's own
            // id, compared ignoring case, aborts the whole request with a warning, so nothing is
            // removed.
            if (group.Id == Group.OctopusAdministratorsGroupId)
            {
                if (selection.Any(s => string.Equals(s, OctopusPrincipal.Id, StringComparison.CurrentCultureIgnoreCase)))
                {
                    TempData.FlashWarning("You cannot remove your own account from the Octopus Administrators list. Please have another administrator account log in and remove it for you.");
                    return RedirectToAction("Edit", "Groups", new { id });
                }
            }

            // Each selected id is removed from whichever list holds it, and ids found in neither
            // list are ignored, so users and child groups can be removed in one post.
            foreach (var selectedId in selection)
            {
                if (group.ChildGroups.Contains(selectedId))
                {
                    group.ChildGroups.Remove(selectedId);
                }

                if (group.Users.Contains(selectedId))
                {
                    group.Users.Remove(selectedId);
                }
            }

            var allGroups = session.Query<Group>().ToList();
            var ancestry = session.Load<GroupAncestry>(GroupAncestry.SingletonId) ?? new GroupAncestry();
            ancestry.Rebuild(allGroups);

            session.SaveChanges();
            activeUserPrincipals.Invalidate();

            return RedirectToAction("Edit", "Groups", new { id });
        }
    }
}
