/*
 * Maps a user to its API form. It exposes only the id, username and display name, with a single
 * self link to the Users Get action.
 */
using System;
using System.Web.Mvc;
using Octopus.Core.Model;

namespace Octopus.Portal.Areas.Api.Models
{
    public class UserResource : IResource
    {
        public string Id { get; set; }
        public string Username { get; set; }
        public string DisplayName { get; set; }
        public LinkCollection Links { get; set; }

        public static UserResource CreateFrom(User user, UrlHelper url)
        {
            return new UserResource
                {
                    Id = user.Id,
                    Username = user.Username,
                    DisplayName = user.DisplayName,
                    Links = new LinkCollection(url.Action("Get", "Users", new { id = user.Id, }))
                };
        }
    }
}
