/*
 * Maps a Feed to an API resource and back, with a self link and a Packages link. The stored
 * password is never read from the entity. CreateFrom puts a marker in its place, and ApplyChanges
 * reads that marker as "keep the current credentials".
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model;
using System.Web.Mvc;
using Octopus.Portal.Application;

namespace Octopus.Portal.Areas.Api.Models
{
    public class FeedResource: IResource
    {
        public string Id { get; set; }

        [Required(ErrorMessage = "Please enter a name")]
        public string Name { get; set; }

        [Required(ErrorMessage = "Please enter a feed URI")]
        [ValidUrl(ErrorMessage = "Please enter a valid feed URI")]
        public string FeedUri { get; set; }

        public LinkCollection Links { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        public static FeedResource CreateFrom(Feed existing, UrlHelper url)
        {
            var resource = new FeedResource
            {
                Id = existing.Id,
                Name = existing.Name,
                FeedUri = existing.FeedUri,
            };
            resource.Links = new LinkCollection(url.Action("Get", "Feeds", new {id = existing.Id, area = "Api"}));
            resource.Links.Add("Packages", url.Action("Index", "Packages", new {feedId = existing.Id, area = "Api"}));

            resource.Username = existing.Username;
            // With no username the password is blank. Otherwise it is the literal "NoChange", so
            // username "build" gives Password "NoChange".
            resource.Password = string.IsNullOrWhiteSpace(resource.Username) ? "" : "NoChange";
            return resource;
        }

        public Feed ApplyChanges(Feed to)
        {
            to.FeedUri = FeedUri;
            to.Name = Name;

            // Credentials are replaced only when the incoming password differs from the marker, so
            // a resource sent back unchanged leaves them as they were.
            if (Password != "NoChange")
            {
                to.SetCredentials(Username, Password);
            }

            return to;
        }
    }
}
