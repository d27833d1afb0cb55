/*
 * Data holder for the API root: application name and version, API version, server operating system
 * and top-level links.
 */
using System;

namespace Octopus.Portal.Models
{
    public class RootResource : IResource
    {
        public string Application { get; set; }

        public string Version { get; set; }

        public string ApiVersion { get; set; }
        
        public string OperatingSystem { get; set; }

        public LinkCollection Links { get; set; }
    }
}
