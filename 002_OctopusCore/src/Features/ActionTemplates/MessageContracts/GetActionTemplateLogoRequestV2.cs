/*
 * Asks for an action template logo using one string that holds either a template id or an action
 * type. The reply is a GetActionTemplateLogoResponseV2.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using JetBrains.Annotations;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ActionTemplates.MessageContracts
{
    [MessageContract]
    public class GetActionTemplateLogoRequestV2 : IRequest<GetActionTemplateLogoRequestV2, GetActionTemplateLogoResponseV2>, IMixedScoped
    {
        protected GetActionTemplateLogoRequestV2()
        {
        }

        public GetActionTemplateLogoRequestV2(string idOrActionType)
        {
            IdOrActionType = idOrActionType;
        }

        /// <summary>
        /// This property is optional and nullable, matching the IMixedScoped marker. The public
        /// constructor leaves it null, so a caller sets it only when a space applies.
        /// </summary>
        [Optional, UsedImplicitly]
        public SpaceId? SpaceId { get; set; }

        [Required, UsedImplicitly]
        public string IdOrActionType { get; set; }
    }
}
