/*
 * Updates a project's feature toggle on PUT by passing the bound ModifyFeatureToggleCommand to the
 * mediator's Do and returning the resulting FeatureToggleResource. The FeatureToggle attribute on
 * the class links it to FeatureTogglesFeatureToggle.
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
    public class ModifyFeatureToggleController : SpaceScopedApiController
    {
        readonly IMediator mediator;

        public ModifyFeatureToggleController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The route names only the project, so any toggle identity comes from the bound command.
        /// </summary>
        [HttpPut("projects/{projectId}/featuretoggles")]
        public async Task<FeatureToggleResource> ModifyFeatureToggle(ModifyFeatureToggleCommand command,
            CancellationToken cancellationToken)
        {
            return await mediator.Do<ModifyFeatureToggleCommand, FeatureToggleResource>(command, cancellationToken);
        }
    }
}
