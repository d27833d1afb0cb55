/*
 * Deletes a project's feature toggle by sending the bound DeleteFeatureToggleCommand through the
 * mediator's Do and returning its DeleteFeatureToggleResponse. Like the other toggle controllers,
 * it carries the FeatureToggle attribute for FeatureTogglesFeatureToggle.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.FeatureToggles;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.FeatureToggles;
using Octopus.Core.Model.FeatureToggles;

namespace CalvaDor.Web.Controllers.FeatureToggles
{
    [FeatureToggle(typeof(FeatureTogglesFeatureToggle))]
    public class DeleteFeatureToggleController : SpaceScopedApiController
    {
        readonly IMediator mediator;

        public DeleteFeatureToggleController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The route carries projectId and the toggle's Id; ASP.NET Core matches route value names
        /// case-insensitively, so the capital Id still binds.
        /// </summary>
        [HttpDelete("projects/{projectId}/featuretoggles/{Id}")]
        public async Task<DeleteFeatureToggleResponse> DeleteFeatureToggle(DeleteFeatureToggleCommand command,
            CancellationToken cancellationToken)
        {
            return await mediator.Do<DeleteFeatureToggleCommand, DeleteFeatureToggleResponse>(command,
                cancellationToken);
        }
    }
}
