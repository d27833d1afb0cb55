/*
 * Serves an Azure account's certificate as a downloadable .cer file. The account is loaded by id
 * through the injected transaction, its stored base64 certificate is decoded, and only the public
 * certificate is exported and streamed back.
 */
using System;
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;
using Nancy;
using Octopus.Shared.Security.Certificates;
using Nevermore;

namespace CalvaDor.Web.Api.Actions
{
    public class AccountPublicKeyDownloadAction : CustomActionWithIdResponder<AccountPublicKeyDownloadAction>
    {
        static readonly FileRegistration certResponse = RegisterFileResponse("application/x-x509-ca-cert");
        readonly IRelationalTransaction transaction;

        public AccountPublicKeyDownloadAction(IRelationalTransaction transaction)
        {
            this.transaction = transaction;
        }

        protected override Permission ActionLevelPermission
        {
            get { return Permission.None; }
        }

        protected override IResponseProvider ExecuteRegistered(string id)
        {
            var account = transaction.LoadRequired<AzureAccount>(id);
            var certificate = CertificateEncoder.FromBase64String(account.CertificateThumbprint, account.CertificateBytes);

            // Exporting with X509ContentType.Cert writes just the DER-encoded public certificate,
            // so no private key goes into the download.
            var data = certificate.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Cert);
            var response = new Response
            {
                ContentType = "application/x-x509-ca-cert",
                Contents = s => s.Write(data, 0, data.Length)
            };
            // The account name is URI-escaped so spaces or other unsafe characters cannot break
            // the suggested file name: an account named "My Azure" is offered as "My%20Azure.cer".
            response.RequestFileToBeSavedAs(Uri.EscapeDataString(account.Name) + ".cer");
            return certResponse.Response(response);
        }
    }
}
