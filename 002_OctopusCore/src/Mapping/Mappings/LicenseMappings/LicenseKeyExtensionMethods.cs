/*
 * Turns a license key into the license resource, keeping its raw text and serial number.
 */
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Model.Installation;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Util;

namespace Octopus.Core.Mapping.Mappings.LicenseMappings
{
    public static class LicenseKeyExtensionMethods
    {
        public static LicenseResource ToLicenseResource(this LicenseKey source)
        {
            // The Id is always License.CurrentId, whatever key is passed in.
            var resource = new LicenseResource
            {
                Id = License.CurrentId,
                LicenseText = source.RawLicenseKeyText,
                SerialNumber = source.SerialNumber
            };
            
            // The self link is added to the resource's existing Links collection rather than
            // assigned, and it points to the current-license route.
            resource.Links.Add("Self", UrlTemplate.Resolve(Route.Api.ForSystem().Licenses.Current, new { }));

            return resource;
        }
    }
}
