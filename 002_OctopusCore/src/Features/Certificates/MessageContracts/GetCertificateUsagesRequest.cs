/*
 * Request message asking for the usages of one certificate within a space, answered with a
 * CertificateUsageResource.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Certificates;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Certificates.MessageContracts
{
    [MessageContract]
    public class GetCertificateUsagesRequest : IRequest<GetCertificateUsagesRequest, CertificateUsageResource>, ISpaceScoped
    {
        public GetCertificateUsagesRequest(CertificateId id,
            SpaceId spaceId)
        {
            Id = id;
            SpaceId = spaceId;
        }

        /// <summary>
        /// Leaves Id and SpaceId unset; the public constructor is the one that supplies both
        /// required values.
        /// </summary>
        protected GetCertificateUsagesRequest()
        {
        }

        [Required] public CertificateId Id { get; set; }
        [Required] public SpaceId SpaceId { get; set; }
    }
}
