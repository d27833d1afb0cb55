/*
 * Returns the currently stored license as JSON with its raw text, serial number and a Self link.
 * The license row is read in its own short transaction and parsed into a license key. The parsed
 * fields then fill a resource whose id is always the fixed current-license id.
 */
using Octopus.Shared.Diagnostics;
using Nancy;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Model.Installation;
using Octopus.Core.Resources;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Repositories;
using Octopus.Core.Util;
using Octopus.Diagnostics;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Routes.Api;
using Octopus.Core.Model.Events;
using Nevermore;

namespace CalvaDor.Web.Api.Actions
{
    public class LicenseGetCurrentAction : CustomActionResponder<LicenseGetCurrentAction>
    {
        static readonly OctopusJsonRegistration<LicenseResource> resultRegistration = RegisterReturnedResponse<LicenseResource>(HttpStatusCode.OK);

        private readonly LicenseRoutes licenseRoutes;
        private readonly IOctopusRelationalStore store;

        protected override Permission ActionLevelPermission => Permission.None;

        public LicenseGetCurrentAction(
            LicenseRoutes licenseRoutes,
            IOctopusRelationalStore store)
        {
            this.licenseRoutes = licenseRoutes;
            this.store = store;
        }
        
        protected override IResponseProvider ExecuteRegistered()
        {
            // The parse result and its message are discarded. If license comes back null,
            // LicenseText and SerialNumber are null, but the response is still OK and keeps the
            // fixed id.
            LicenseKey.TryParse(GetLicense(), out var license, out var _);
            
            var resource = new LicenseResource
            {
                Id = License.CurrentId,
                LicenseText = license?.RawLicenseKeyText,
                SerialNumber = license?.SerialNumber,
            };
            
            resource.Links.Add("Self", UrlTemplate.Resolve(licenseRoutes.Current, new { }));
            return resultRegistration.ReturnOctopusJson(this, resource);
        }
        
        License GetLicense()
        {
            // The transaction is opened only for this read and disposed right after it. Load is
            // used rather than LoadRequired, so a missing row is handed straight on to TryParse.
            using (var store = this.store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, "LicenseGetCurrentAction"))
                return store.Load<License>(License.CurrentId);
        }
    }
}
