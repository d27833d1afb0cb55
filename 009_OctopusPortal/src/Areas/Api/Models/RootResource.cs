/*
 * Plain data carrier for the application name, its version, the API version and the host operating
 * system, plus links.
 */
using System;
using Octopus.Core.Util;

namespace Octopus.Portal.Areas.Api.Models
{
    public class RootResource : IResource
    {
        public string Application{ get; set;}
      
        public string Version { get; set; }

        public string ApiVersion { get; set; }

        public string OperatingSystem { get; set; }

        public LinkCollection Links{ get; set; }
    }
}
