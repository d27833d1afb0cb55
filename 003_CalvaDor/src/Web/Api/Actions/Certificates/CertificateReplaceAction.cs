/*
 * Replaces a certificate's data with new data and a password taken from the request body. Empty
 * data gives a 400 before anything is loaded. Replace returns a new certificate entity. After
 * validation the new entity is inserted with all permissions and the existing one is updated. An
 * event linking both is stored, everything commits as one transaction, and the new certificate is
 * returned in full.
 */
using System.Net;
using FluentValidation.Results;
using Nancy;
using Nevermore;
using Octopus.Core.Certificates;
using Octopus.Core.Data;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Services;
using Octopus.Core.Spaces;
using Octopus.Core.Validation;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Data;

namespace CalvaDor.Web.Api.Actions.Certificates
{
    public class CertificateReplaceAction: CustomActionWithIdResponder<CertificateReplaceAction>
    {
        static readonly OctopusJsonRegistration<CertificateResource> certResponse = RegisterReturnedResponse<CertificateResource>(HttpStatusCode.OK);
        static readonly BadRequestRegistration noCertDataResponse = RegisterBadRequest("No Certificate Data was provided.");
        static readonly BadRequestRegistration invalidResponse = RegisterBadRequest("Certificate Invalid.");

        private readonly IOctopusRelationalTransaction transaction;
        private readonly IEventStore eventStore;
        private readonly ISpacePartition spacePartition;
        private readonly CertificateValidator certificateValidator;

        public CertificateReplaceAction(IOctopusRelationalTransaction transaction, IEventStore eventStore, ISpacePartition spacePartition)
        {
            this.transaction = transaction;
            this.eventStore = eventStore;
            this.spacePartition = spacePartition;
            // The validator is created per action instance rather than injected.
            certificateValidator = new CertificateValidator();
        }
        protected override Permission ActionLevelPermission => Permission.Public;

        protected override IResponseProvider ExecuteRegistered(string id)
        {
            dynamic body = GetDynamicBody(Request);
            string newCertificate = body.certificateData;
            string newPassword = body.password;
            
            // Whitespace-only data counts as missing, so the request stops before the database is
            // touched.
            if ( string.IsNullOrWhiteSpace( newCertificate ) )
            {
                return noCertDataResponse.Response();
            }

            Certificate certificate = transaction.LoadRequired<Certificate>( id );

            // Replace produces the new certificate and may also change the existing object; those
            // changes persist through the Update call below.
            Certificate newCert = certificate.Replace( newCertificate, newPassword );
            ValidationResult validationResult = certificateValidator.Validate(certificate);
            if (!validationResult.IsValid)
            {
                // Failures return the validation result in a 400, and nothing has been written yet
                // because the inserts come after this check.
                return invalidResponse.Response( validationResult );
            }

            // The new certificate is inserted under an all-permissions context, while the existing
            // one is updated under the caller's own context.
            transaction.AsUserWithAllPermissions().Insert(newCert);
            transaction.Update(certificate);

            const EventCategory eventCategory = EventCategory.CertificateReplaced;
            // The event references the existing certificate and also relates to newCert.Id, which
            // is set once the insert has run.
            eventStore.Store(transaction.AsSystemRunner(),
                Event.Build(eventCategory, spacePartition.GetSpaceId())
                    .Append("Certificate ")
                    .AppendReference(certificate.Name, certificate.Id)
                    .Append(" was replaced")
                    .AlsoRelatesTo(newCert.Id)
                    .Build(), certificate);

            // The insert, the update and the event are committed together here.
            transaction.Commit();

            // The response describes the new certificate in full mapping mode, not the one whose
            // id was in the route.
            return certResponse.ReturnOctopusJson(this, ResourceMapper.ConvertTo<CertificateResource>(newCert, ResourceMapperMode.Full) );
        }
    }
}
