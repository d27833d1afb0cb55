/*
 * Downloads the public part of a stored certificate as a .cer file. It loads the certificate
 * configuration by id through the injected transaction and exports it in X509ContentType.Cert
 * form, which holds no private key. Those bytes are written as the response body.
 */
using System.Security.Cryptography.X509Certificates;
using Nancy;
using Nevermore;
using Octopus.Core.Model.Configuration;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class CertificatePublicCerDownloadAction : CustomActionWithIdResponder<CertificatePublicCerDownloadAction>
    {
        private static readonly FileRegistration certResponse = RegisterFileResponse("application/x-x509-ca-cert");

        readonly IRelationalTransaction transaction;

        public CertificatePublicCerDownloadAction(IRelationalTransaction transaction)
        {
            this.transaction = transaction;
        }

        protected override Permission ActionLevelPermission
        {
            get { return Permission.None; }
        }

        protected override IResponseProvider ExecuteRegistered(string id)
        {
            var cert = transaction.LoadRequired<CertificateConfiguration>(id);
            var x509Certificate = cert.AsX509Certificate();
            var data = x509Certificate.Export(X509ContentType.Cert);
            var response = new Response
            {
                ContentType = "application/x-x509-ca-cert",
                Contents = s => { s.Write(data, 0, data.Length); }
            };
            // Sets the suggested download filename to the certificate's name plus .cer, so a
            // certificate named Web downloads as Web.cer.
            response.RequestFileToBeSavedAs(cert.Name + ".cer");

            return certResponse.Response(response);
        }
    }
}
