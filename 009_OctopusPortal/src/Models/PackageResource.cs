/*
 * Maps a NuGet package from a feed to its API form: id, description and version as text, with a
 * Self link to the feed's package listing for this package id. Packages.Index is given the fixed
 * arguments false, false and 1, and the feed is used only for its id.
 */
using System;
using Octopus.Core.Model;
using NuGet;

namespace Octopus.Portal.Models
{
    public class PackageResource : IResource
    {
        public string Id { get; set; }

        public string Version { get; set; }

        public string Description { get; set; }

        public LinkCollection Links { get; set; }

        public static PackageResource CreateFrom(Feed feed, IPackage package)
        {
            return new PackageResource
                       {
                           Id = package.Id,
                           Description = package.Description,
                           Version = package.Version.ToString(),
                           Links = new LinkCollection(Shared.Web.Routes.Api.Packages.Index(feed.Id, package.Id, false, false, 1))
                       };
        }
    }
}
