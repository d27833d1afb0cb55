/*
 * Marks a stored certificate as archived by loading it by the route id, stamping the archive time,
 * writing it back through the same transaction and committing, then replying with a bare 200 OK.
 */
using System;
using Octopus.Core.Model;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions.Certificates
{
    public class CertificateArchiveAction : CustomActionWithIdResponder<CertificateArchiveAction>
    {
        readonly IOctopusRelationalTransaction transaction;

        public CertificateArchiveAction(IOctopusRelationalTransaction transaction)
        {
            this.transaction = transaction;

        }
        protected override Permission ActionLevelPermission { get { return Permission.None; } }

        protected override IResponseProvider ExecuteRegistered(string id)
        {
            var certificate = transaction.LoadRequired<Certificate>(id);
            // The certificate is not deleted, only timestamped; DateTimeOffset.Now records the
            // server's local time together with its UTC offset.
            certificate.Archived = DateTimeOffset.Now;
            transaction.Update(certificate);
            transaction.Commit();
            // The OK is built only after Commit returns, so a failure while committing never
            // produces it.
            return okRegistration.Response();
        }

        private static readonly StatusCodeRegistration okRegistration = RegisterResponse(Nancy.HttpStatusCode.OK);
    }
}
