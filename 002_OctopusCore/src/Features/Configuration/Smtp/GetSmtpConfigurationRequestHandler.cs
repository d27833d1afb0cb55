/*
 * Returns the stored SMTP settings as a resource by reading the singleton document, and fills in a
 * port when none is set.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Configuration.Smtp.MessageContracts;
using Octopus.Core.Model.Smtp;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Configuration.Smtp;

public class GetSmtpConfigurationRequestHandler(
    IReadOnlyDocumentStore<SmtpConfiguration, string> documentStore)
    : IHandleRequest<GetSmtpConfigurationRequest, GetSmtpConfigurationResponse>
{
    public async Task<GetSmtpConfigurationResponse> Handle(GetSmtpConfigurationRequest request, CancellationToken cancellationToken)
    {
        var configuration = (await documentStore.GetAsync(SmtpConfiguration.SingletonId, cancellationToken)).ToSmtpConfigurationResource();
        // A null port and port 0 both become 25; for example, a stored 0 is returned as 25. This
        // alters only the response, since nothing is written back.
        if ((configuration.SmtpPort?.Value ?? 0) == 0)
        {
            configuration.SmtpPort = SmtpPort.FromPort(25);
        }

        return new GetSmtpConfigurationResponse(configuration);
    }
}
