/*
 * Maps a stored User to its API form. Email address and API key are copied onto the resource for
 * server-side use but marked JsonIgnore, so they are left out of serialized output.
 */
using System;
using Newtonsoft.Json;
using Octopus.Core.Model;

namespace Octopus.Portal.Models
{
    public class UserResource : IResource
    {
        public string Id { get; set; }

        public string Username { get; set; }

        public string DisplayName { get; set; }

        [JsonIgnore]
        public string EmailAddress { get; set; }

        public bool IsActive { get; set; }

        public LinkCollection Links { get; set; }

        [JsonIgnore]
        public string ApiKey { get; set; }

        public static UserResource CreateFrom(User user)
        {
            var resource = new UserResource
                               {
                                   Id = user.Id,
                                   Username = user.Username,
                                   DisplayName = user.DisplayName,
                                   EmailAddress = user.EmailAddress,
                                   IsActive = user.IsActive,
                                   ApiKey = user.ApiKey,
                                   Links = new LinkCollection(Shared.Web.Routes.Api.Users.Get(user.Id))
                               };

            // A display name that is null, empty or only whitespace is replaced by the username,
            // so clients always get a name to show; for example a user "admin" whose display name
            // is " " is shown as "admin".
            if(String.IsNullOrWhiteSpace(resource.DisplayName))
                resource.DisplayName = resource.Username;

            return resource;
        }
    }
}
