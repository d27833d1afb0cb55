/*
 * Makes an archived certificate active again by clearing its Archived value and committing, but
 * refuses with a bad request when another certificate has replaced it.
 */
using Nancy;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions.Certificates
{
    public class CertificateUnArchiveAction : CustomActionWithIdResponder<CertificateUnArchiveAction>
    {
        static readonly StatusCodeRegistration okRegistration = RegisterResponse(HttpStatusCode.OK);

        static readonly BadRequestRegistration cannotReplaceResponse =
            RegisterBadRequest("You cannot unarchive a certificate that has been replaced.");

        private readonly IOctopusRelationalTransaction transaction;

        public CertificateUnArchiveAction(IOctopusRelationalTransaction transaction)
        {
            this.transaction = transaction;
        }

        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered(string id)
        {
            var cert = transaction.LoadRequired<Core.Model.Certificate>(id);
            // A non-blank ReplacedBy blocks the change, and this check runs before any write, so a
            // refused request leaves the stored record untouched.
            if (!string.IsNullOrWhiteSpace(cert.ReplacedBy))
                return cannotReplaceResponse.Response();

            cert.Archived = null;
            // Update and then Commit must both run, in this order, for the cleared value to be
            // saved.
            transaction.Update(cert);
            transaction.Commit();

            return okRegistration.Response();
        }
    }
}
