using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Certificates.Mapping;
using Octopus.Core.Features.Configuration.Certificates.MessageContracts;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Configuration;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Configuration.Certificates;
using Serilog;

namespace Octopus.Core.Features.Certificates;
/// <summary>
/// Always returns the single global certificate configuration wrapped in a one-item page, with a
/// total of 1.
/// </summary>
class GetCertificateConfigurationsRequestHandler : IHandleRequest<GetCertificateConfigurationsRequest, GetCertificateConfigurationsResponse>
{
    readonly IReadOnlyDocumentStore<CertificateConfiguration, string> certificateConfigurationStore;
    readonly ILogger logger;

    public GetCertificateConfigurationsRequestHandler(IReadOnlyDocumentStore<CertificateConfiguration, string> certificateConfigurationStore, ILogger logger)
    {
        this.certificateConfigurationStore = certificateConfigurationStore;
        this.logger = logger;
    }

    public async Task<GetCertificateConfigurationsResponse> Handle(GetCertificateConfigurationsRequest request, CancellationToken cancellationToken)
    {
        // We don't require skip or take for this endpoint at the moment, as it will only ever return the default certificate configuration.
        // Returning pagination as the endpoint has always returned the pagination metadata, even if take/skip didn't affect the result.
        // If we ever allow more than one certificate configuration, we will need to reconsider this.
        var defaultCertificateConfiguration = await certificateConfigurationStore.GetAsync(CertificateConfiguration.GlobalId, cancellationToken);
        var resources = new[] { defaultCertificateConfiguration.ToCertificateConfigurationResource(logger) };

        // Skip and take are read only to echo them in the page metadata; with one item, a skip of
        // 1 or more would page past it.
        var (skip, take) = request.GetPaginationValues(defaultSkip: 0, defaultTake: 30);
        return new GetCertificateConfigurationsResponse(resources.ToPaginatedCollection(Route.Api.ForSystem().CertificateConfiguration.Index, skip, take, 1, request));
    }
}
