/*
 * Reports only whether SMTP is configured. The singleton SMTP document is read through
 * AsUserWithAllPermissions and reduced to the result of IsConfigured, so no other settings leave
 * this handler.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Configuration.Smtp.MessageContracts;
using Octopus.Core.Model.Smtp;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Configuration.Smtp;

public class GetSmtpIsConfiguredRequestHandler(
    IReadOnlyDocumentStore<SmtpConfiguration, string> documentStore)
    : IHandleRequest<GetSmtpIsConfiguredRequest, GetSmtpIsConfiguredResponse>
{
    public async Task<GetSmtpIsConfiguredResponse> Handle(GetSmtpIsConfiguredRequest request, CancellationToken cancellationToken)
    {
        // GetSmtpConfigurationRequestHandler reads documentStore directly, but this read goes
        // through AsUserWithAllPermissions.
        var configuration = await documentStore.AsUserWithAllPermissions().GetAsync(SmtpConfiguration.SingletonId, cancellationToken);
        var smtpIsConfiguredResource = new SmtpIsConfiguredResource(configuration.IsConfigured());
        return new GetSmtpIsConfiguredResponse(smtpIsConfiguredResource);
    }
}
