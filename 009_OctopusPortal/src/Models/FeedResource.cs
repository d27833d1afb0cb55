/*
 * Converts between a stored Feed and the resource sent to clients. CreateFrom copies the fields
 * and adds self and packages links, hiding any stored password behind the "NoChange" marker.
 * ApplyChanges writes the name and URI back onto a Feed and resets credentials only when the
 * posted password differs from that marker.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model;
using Octopus.Portal.Application.Validation;
using Octopus.Shared.Web.Mvc;
using Octopus.Shared.Web.Routes;

namespace Octopus.Portal.Models
{
    public class FeedResource : IResource
    {
        public string Id { get; set; }

        [Required(ErrorMessage = "Please enter a name")]
        public string Name { get; set; }

        [ValidUrl(ErrorMessage = "Please enter a valid feed URI")]
        [Required(ErrorMessage = "Please enter a feed URI")]
        public string FeedUri { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }
        public LinkCollection Links { get; set; }

        public static FeedResource CreateFrom(Feed feed)
        {
            var resource = new FeedResource();
            resource.Id = feed.Id;
            resource.Name = feed.Name;
            resource.FeedUri = feed.FeedUri;

            resource.Links = new LinkCollection(Api.Feeds.Get(feed.Id));
            resource.Links.Add("Packages", Api.Packages.Index(feed.Id, null, false, true, 20));

            resource.Username = feed.Username;
            // Having a username is taken to mean credentials exist, so the client gets the marker
            // instead of the secret; with no username the password is empty.
            resource.Password = !string.IsNullOrWhiteSpace(resource.Username) ? "NoChange" : "";

            return resource;
        }

        public Feed ApplyChanges(Feed to)
        {
            to.FeedUri = FeedUri;
            to.Name = Name;
            
            // If the marker comes back unchanged, the stored username and password are both left
            // alone, even if Username was edited.
            if (Password != "NoChange")
            {
                to.SetCredentials(Username, Password);
            }
            return to;
        }
    }
}
