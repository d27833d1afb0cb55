/*
 * Builds a list of project settings metadata from every injected contributor, skipping those whose
 * Properties fail the IsNullOrEmpty check. The list is wrapped in the response; no request field
 * is read.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Extensions.Model.Projects;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Controllers.Projects.MessageContracts;

namespace CalvaDor.Web.Handlers
{
    public class GetProjectSettingsMetadataRequestHandler : IHandleRequest<GetProjectSettingsMetadataRequest, GetProjectSettingsMetadataResponse>
    {
        readonly IEnumerable<IContributeProjectSettingsMetadata> projectSettingsExtensions;

        public GetProjectSettingsMetadataRequestHandler(IEnumerable<IContributeProjectSettingsMetadata> projectSettingsExtensions)
        {
            this.projectSettingsExtensions = projectSettingsExtensions;
        }

        public async Task<GetProjectSettingsMetadataResponse> Handle(GetProjectSettingsMetadataRequest request, CancellationToken cancellationToken)
        {
            // The work is synchronous, and awaiting a completed task returns at once, so the async
            // signature adds no delay.
            await Task.CompletedTask;
            return new GetProjectSettingsMetadataResponse(GetProjectSettingsMetadata());
        }

        List<ProjectSettingsMetadata> GetProjectSettingsMetadata()
        {
            // Each kept contributor yields one entry keyed by its ExtensionId, with exactly one
            // type; ExtensionName serves as both the description and that type's name, and the
            // contributor's Properties become the type's properties.
            return projectSettingsExtensions
                .Where(x => !x.Properties.IsNullOrEmpty())
                .Select(x => new ProjectSettingsMetadata(x.ExtensionId,
                    new()
                    {
                        Description = x.ExtensionName,
                        Types = new() { new() { Name = x.ExtensionName, Properties = x.Properties } }
                    }))
                .ToList();
        }
    }
}
