/*
 * Answers a request for the metadata describing one configuration section. Handle asserts view
 * permission for the configuration document type and finds the single provider whose id matches
 * the request id, ignoring case. It then hands that provider's metadata resource type to the
 * injected metadata generator and returns the result in the response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Configuration.MessageContracts;
using Octopus.Core.Features.Configuration.Server.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Metadata;

namespace Octopus.Core.Features.Configuration;

public class GetConfigurationSectionMetadataRequestHandler :
    IHandleRequest<GetConfigurationSectionMetadataRequest, GetConfigurationSectionMetadataResponse>
{
    private readonly IEnumerable<IConfigurationSettingsProvider> configurations;
    private readonly IAccessChecker<ConfigurationSetting> accessChecker;
    private readonly IGenerateMetadata metadataGenerator;

    public GetConfigurationSectionMetadataRequestHandler(
        IEnumerable<IConfigurationSettingsProvider> configurations,
        IAccessChecker<ConfigurationSetting> accessChecker,
        IGenerateMetadata metadataGenerator)
    {
        this.configurations = configurations;
        this.accessChecker = accessChecker;
        this.metadataGenerator = metadataGenerator;
    }

    public async Task<GetConfigurationSectionMetadataResponse> Handle(GetConfigurationSectionMetadataRequest request,
        CancellationToken cancellationToken)
    {
        // No asynchronous work is done; the completed-task await only satisfies the async
        // signature.
        await Task.CompletedTask;

        accessChecker.AssertCanViewDocumentTypeInAnyPartition();

        var sectionId = request.Id;
        // The match ignores case, so a request for "Smtp" finds a provider with id "smtp". If two
        // providers match, SingleOrDefault throws. If none match, a DomainException naming the
        // requested id is thrown.
        var provider = configurations.SingleOrDefault(c => string.Equals(c.Id, sectionId.Value, StringComparison.OrdinalIgnoreCase))
                ?? throw new DomainException($"Could not find a configuration set matching id {sectionId}.");

        return new(metadataGenerator.GetMetadata(provider.MetadataResourceType));
    }
}
