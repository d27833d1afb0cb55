/*
 * Finds a single certificate from a query parameter that may hold either its ID or its thumbprint,
 * and returns it as a display-mode resource. The parameter is read and checked first, then an ID
 * load is attempted, and a thumbprint query runs only when that load yields null. A blank value
 * gets a 400, and no match in either lookup gets a 404 whose message names the value searched for.
 */
using Nevermore;
using Octopus.Core.Model;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Data;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions.Certificates
{
    public class CertificateByIdOrThumbprintResponder : CustomQueryResponder<CertificateByIdOrThumbprintResponder>
    {
        private readonly IOctopusRelationalTransaction transaction;
        static readonly ParameterProperty<string> idOrThumbprintParameter = RegisterParameter<string>("idOrThumbprint", "ID or thumbprint of certificate", true);
        

        public CertificateByIdOrThumbprintResponder(IOctopusRelationalTransaction transaction)
        {
            this.transaction = transaction;
        }
        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered()
        {
            var idOrThumbprint = idOrThumbprintParameter.GetValue(this);
            // Empty or whitespace-only input is rejected before any storage access, so neither
            // lookup ever runs with a blank key.
            if (string.IsNullOrWhiteSpace(idOrThumbprint))
            {
                return idOrThumbprintParameter.BadRequestRegistration().Response();
            }
            // Because of ??, a value that matches a certificate ID never reaches the thumbprint
            // search. The thumbprint is bound as a query parameter rather than concatenated into
            // the Where text.
            var certificate = transaction.Load<Certificate>(idOrThumbprint) ??
                              transaction.Query<Certificate>().Where("[Thumbprint] = @thumbprint").Parameter("thumbprint", idOrThumbprint).First();
            if (certificate == null)
            {
                return notFoundRegistration.Response("No certificate was found with ID or thumbprint '" + idOrThumbprint + "'");
            }
            return resultRegistration.ReturnOctopusJson(this, ResourceMapper.ConvertTo<CertificateResource>(certificate, ResourceMapperMode.Display));
        }

        private static readonly OctopusJsonRegistration<CertificateResource> resultRegistration = RegisterReturnedResponse<CertificateResource>(Nancy.HttpStatusCode.OK);
        private static readonly NotFoundRegistration notFoundRegistration = RegisterNotFound("No certificate was found with ID or thumbprint.");
    }
}
