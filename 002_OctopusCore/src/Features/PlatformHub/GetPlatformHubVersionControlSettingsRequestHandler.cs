/*
 * Returns the Platform Hub's stored Git persistence settings, mapped to an API resource, once the
 * process-templates license check has run. Unlike the branch and tag handlers, it does not reject
 * settings with an empty URL, so unconfigured settings are still mapped and returned.
 */
using Octopus.Core.Features.PlatformHub.MessageContracts;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Features.Projects.Mapping;
using Octopus.Core.Model.Configuration.PlatformHubConnection;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.PlatformHub;

public class GetPlatformHubVersionControlSettingsRequestHandler : IHandleRequest<GetPlatformHubVersionControlSettingsRequest, PlatformHubVersionControlSettingsResource>
{
    readonly IPlatformHubConnectionConfigurationStore platformHubConnectionConfigurationDocumentStore;
    readonly ProcessTemplatesLicenseChecker processTemplatesLicenseChecker;

    public GetPlatformHubVersionControlSettingsRequestHandler(IPlatformHubConnectionConfigurationStore platformHubConnectionConfigurationDocumentStore, ProcessTemplatesLicenseChecker processTemplatesLicenseChecker)
    {
        this.platformHubConnectionConfigurationDocumentStore = platformHubConnectionConfigurationDocumentStore;
        this.processTemplatesLicenseChecker = processTemplatesLicenseChecker;
    }

    public async Task<PlatformHubVersionControlSettingsResource> Handle(GetPlatformHubVersionControlSettingsRequest request, CancellationToken cancellationToken)
    {
        // If this check throws, the settings are never read.
        processTemplatesLicenseChecker.CheckProcessTemplates();
        var result = await platformHubConnectionConfigurationDocumentStore.GetPersistenceSettingsAsync(cancellationToken);
        // No field of the request is used, so the result depends only on the stored settings.
        return result.ToPlatformHubPersistenceSettingsResource();
    }
}
