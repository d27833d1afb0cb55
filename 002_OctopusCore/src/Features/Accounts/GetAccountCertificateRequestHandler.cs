/*
 * Returns the certificate held by an account. It loads the account, pulls the thumbprint and
 * base64 certificate text from its details, and decodes them with the certificate encoder into the
 * response. Only Azure subscription details are matched as carrying a certificate here.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Accounts.MessageContracts;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using Octopus.Shared.Security.Certificates;
using Serilog;

namespace Octopus.Core.Features.Accounts
{
    public class GetAccountCertificateRequestHandler : IHandleRequest<GetAccountCertificateRequest, GetAccountCertificateResponse>
    {
        readonly IReadOnlyDocumentStore<SpaceAccount, string> accountStore;
        readonly ILogger logger;

        public GetAccountCertificateRequestHandler(
            IReadOnlyDocumentStore<SpaceAccount, string> accountStore,
            ILogger logger)
        {
            this.accountStore = accountStore;
            this.logger = logger;
        }

        public async Task<GetAccountCertificateResponse> Handle(GetAccountCertificateRequest request, CancellationToken cancellationToken)
        {
            var account = await accountStore.GetAsync(request.Id.Value, cancellationToken);
            var (thumbprint, certBase64EncodedString) = GetCertificateDetails(account.Details);
            // The logger is passed through to the encoder, which receives both the thumbprint and
            // the encoded certificate.
            var cert = CertificateEncoder.FromBase64String(thumbprint, certBase64EncodedString, logger);

            return new GetAccountCertificateResponse(cert);
        }

        /// <summary>
        /// Matches on the type of the details. For example, AzureSubscriptionDetails yields
        /// (CertificateThumbprint, CertificateBytes.Value), while any other details type throws
        /// EntityNotFoundException even though the account itself was found.
        /// </summary>
        static (string thumbprint, string certificateBase64EncodedString) GetCertificateDetails(AccountDetails accountDetails)
        {
            return accountDetails switch
            {
                AzureSubscriptionDetails azureSubscriptionAccountDetails => (azureSubscriptionAccountDetails.CertificateThumbprint, azureSubscriptionAccountDetails.CertificateBytes.Value),
                _ => throw new EntityNotFoundException("The id provided does not specify an account that uses a certificate.")
            };
        }
    }
}
