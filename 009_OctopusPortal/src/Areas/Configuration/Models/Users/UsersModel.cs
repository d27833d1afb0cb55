/*
 * Wraps one page of user resources for the user list view, set at construction and exposed
 * read-only through Users.
 */
using Octopus.Core.Model;
using Octopus.Portal.Models;
using Octopus.Portal.ViewModels.Shared;

namespace Octopus.Portal.Areas.Configuration.Models.Users
{
    public class UsersModel {
        private readonly PagedResult<UserResource> users;

        public UsersModel(PagedResult<UserResource> users) {
            this.users = users;
        }

        public PagedResult<UserResource> Users { get { return this.users; } }
    }
}
