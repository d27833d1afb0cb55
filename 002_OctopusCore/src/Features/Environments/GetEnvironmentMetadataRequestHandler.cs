/*
 * Builds environment-settings metadata from every registered contributor. It keeps only the
 * contributors that declare properties and wraps each one's properties in a single named type.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Environments.MessageContracts;
using CalvaDor.Extensibility.Extensions.Model.Environments;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Environments
{
    public class GetEnvironmentMetadataRequestHandler(IEnumerable<IContributeDeploymentEnvironmentSettingsMetadata> deploymentEnvironmentSettingsExtensions)
        : IHandleRequest<GetEnvironmentMetadataRequest, GetEnvironmentMetadataResponse>
    {
        public async Task<GetEnvironmentMetadataResponse> Handle(GetEnvironmentMetadataRequest request,
            CancellationToken cancellationToken)
        {
            // Nothing here is asynchronous. The await only satisfies the async signature, so the
            // result is computed synchronously.
            await Task.CompletedTask;

            // Contributors whose Properties is null or empty are dropped. If none remain, the
            // response carries an empty list.
            return new GetEnvironmentMetadataResponse(deploymentEnvironmentSettingsExtensions
                .Where(x => x.Properties != null && x.Properties.Any())
                .Select(x => new DeploymentEnvironmentSettingsMetadata
                {
                    ExtensionId = x.ExtensionId,
                    Metadata = new CalvaDor.Extensibility.Metadata.Metadata
                    {
                        Description = x.ExtensionName,
                        Types = new List<CalvaDor.Extensibility.Metadata.TypeMetadata>
                        {
                            new()
                            {
                                // The extension name serves as both the metadata description and
                                // the name of the sole type, so each entry holds exactly one type.
                                Name = x.ExtensionName,
                                Properties = x.Properties
                            }
                        }
                    }
                })
                .ToList());
        }
    }
}
