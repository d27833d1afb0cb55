/*
 * Loads the stored retention default document under the fixed id "retention-default" and returns
 * it in its resource form. Nothing is checked or changed.
 */
using Octopus.Core.Mapping.Mappings.RetentionDefaultConfigurationMappings;
using Octopus.Core.Model.Configuration;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Configuration;

public class GetRetentionDefaultConfigurationRequestHandler(IReadOnlyDocumentStore<RetentionDefaultConfiguration, string> retentionDefaultConfigurations)
    : IHandleRequest<GetRetentionDefaultConfigurationRequest, GetRetentionDefaultConfigurationResponse>
{
    public async Task<GetRetentionDefaultConfigurationResponse> Handle(GetRetentionDefaultConfigurationRequest request, CancellationToken cancellationToken)
    {
        // This is the same fixed id the modify handler uses, so both handlers work on one
        // document.
        var retentionConfig = await retentionDefaultConfigurations.GetAsync("retention-default", cancellationToken);

        return new GetRetentionDefaultConfigurationResponse(retentionConfig.ToRetentionDefaultConfigurationResource());
    }
}
