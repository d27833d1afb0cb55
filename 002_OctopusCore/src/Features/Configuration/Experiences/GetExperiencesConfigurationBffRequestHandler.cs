/*
 * Answers whether experiences are enabled: it loads the experiences configuration document under
 * the fixed key "experiences" and returns only its Enabled flag.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Configuration.Experiences.MessageContracts;
using Octopus.Core.Model.Experiences;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Configuration.Experiences;

public class GetExperiencesConfigurationBffRequestHandler(IReadOnlyDocumentStore<ExperiencesConfiguration, string> experiencesConfigurationStore)
    : IHandleRequest<GetExperiencesConfigurationBffRequest, GetExperiencesConfigurationBffResponse>
{
    public async Task<GetExperiencesConfigurationBffResponse> Handle(GetExperiencesConfigurationBffRequest request, CancellationToken cancellationToken)
    {
        // The request has no fields, so every call reads this same document.
        var experiencesConfiguration = await experiencesConfigurationStore.GetAsync("experiences", cancellationToken);
        return new GetExperiencesConfigurationBffResponse(experiencesConfiguration.Enabled);
    }
}
