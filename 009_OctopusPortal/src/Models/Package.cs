/*
 * Plain data holders for a package: PackageModel carries id, version and description, and
 * PackageVersionModel carries only id and version.
 */
using System;
using Octopus.Core.Model;
using Octopus.Shared.Web.Routes;

namespace Octopus.Portal.Models
{
    public class PackageModel
    {
        public string Id { get; set; }

        public string Version { get; set; }

        public string Description { get; set; }
    }

    public class PackageVersionModel
    {
        public string Id { get; set; }

        public string Version { get; set; }
    }
}
