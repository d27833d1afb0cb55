/*
 * Replaces the current license with license text posted by the caller, but only when the license
 * checker finds the server would stay compliant with it. The body is bound, the text is checked
 * for blank, then parsed. The existing license is read in one short transaction, and the parsed
 * key is then checked. On success, a second transaction writes an audit event, inserts or updates
 * the license row and commits. Every failure returns one of the registered bad-request responses
 * and writes nothing.
 */
using System;
using Octopus.Shared.Diagnostics;
using Nancy;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Model.Installation;
using Octopus.Core.Resources;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Repositories;
using Octopus.Diagnostics;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Shared.Util;
using Octopus.Core.Model.Events;
using Nevermore;

namespace CalvaDor.Web.Api.Actions
{
    public class LicensePutCurrentAction : CustomActionResponder<LicensePutCurrentAction>
    {
        static readonly OctopusJsonRegistration<LicenseResource> resultRegistration = RegisterReturnedResponse<LicenseResource>(HttpStatusCode.OK);
        /// <summary>
        /// The bad requests are registered statically, once for the type. Some are returned with a
        /// fuller message passed to Response at the call site.
        /// </summary>
        static readonly BadRequestRegistration missingLicenseRegistration = RegisterBadRequest("Please provide the text of the license.");
        static readonly BadRequestRegistration serverNotCompliantRegistration = RegisterBadRequest("You cannot use use this license. Attempting to use it would make this server non-compliant.");
        static readonly BadRequestRegistration cannotParseLicenseRegistration = RegisterBadRequest("The license you've provided doesn't seem to be valid XML. You should paste in the entire XML document, starting with <License> and ending at </License>.");
        static readonly BadRequestRegistration noRequestBody = RegisterBadRequest("No request body was supplied.");

        private readonly IEventStore eventStore;
        private readonly IOctopusRelationalStore store;
        private readonly ILicenseChecker licenseChecker;
        private readonly ILog log = Log.Octopus();

        protected override Permission ActionLevelPermission => Permission.None;

        public LicensePutCurrentAction(IEventStore eventStore, IOctopusRelationalStore store, ILicenseChecker licenseChecker)
        {
            this.eventStore = eventStore;
            this.store = store;
            this.licenseChecker = licenseChecker;
        }
        
        protected override IResponseProvider ExecuteRegistered()
        {
            var body = BindAndValidate<LicenseResource>();
            if (body.None())
                return noRequestBody.Response();

            var resource = body.Value;
            
            if (string.IsNullOrWhiteSpace(resource.LicenseText))
                return missingLicenseRegistration.Response();

            // TryParse supplies the failure message, which is both logged and passed along with
            // the registered bad-request response.
            if (!LicenseKey.TryParse(resource.LicenseText, out var license, out var message))
            {
                log.Warn(message);
                return cannotParseLicenseRegistration.Response(message);
            }

            License existingLicense;
            // The existing row is read in a transaction of its own, which is closed before the
            // compliance check. It is used only to choose between insert and update below.
            using (var tx = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, "LicensePutCurrentAction"))
            {
                existingLicense = tx.Load<License>(License.CurrentId);
            }

            log.Info("Trying to use your new license...");
            var licenseCheck = licenseChecker.Check(license);

            if (licenseCheck.IsCompliant)
            {
                var newLicense = new License(license);
                using (var tx = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, "LicensePutCurrentAction"))
                {
                    // With no stored row, the license is inserted with a Created event; otherwise
                    // it is updated with an Updated event. In both cases the event is stored in
                    // the same transaction before the write, and the two are committed together.
                    if (existingLicense == null)
                    {
                        eventStore.Store(tx, Event.Build(EventCategory.Created, null).Append("Now using your new license. Happy deployments!"), newLicense);
                        tx.Insert(newLicense);
                    }
                    else
                    {
                        eventStore.Store(tx, Event.Build(EventCategory.Updated, null).Append("Now using your new license. Happy deployments!"), newLicense);
                        tx.Update(newLicense);
                    }

                    tx.Commit();
                    log.Info("Now using your new license. Happy deployments!" + Environment.NewLine + licenseCheck.GetMessages().NewLineSeparate());
                }
            }
            else
            {
                // Only messages with Critical disposition go into the error, each on its own line,
                // after the fixed summary sentence.
                var error = "You cannot use use this license. Attempting to use it would make this server non-compliant. Here is a summary of the problems which would occur if you applied this license:"
                    + Environment.NewLine + licenseCheck.GetMessages(LicenseMessageDisposition.Critical).NewLineSeparate();
                log.Warn(error);
                return serverNotCompliantRegistration.Response(error);
            }

            // The response echoes the submitted resource as it was bound, not a reload of the
            // saved row.
            return resultRegistration.ReturnOctopusJson(this, resource);
        }
    }
}
