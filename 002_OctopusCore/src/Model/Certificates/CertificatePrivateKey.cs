/*
 * Holds the id, space, environment ids and tenant ids copied from a Certificate. After
 * construction, only the space can be changed.
 */
using Octopus.Data.Model;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Certificates
{
    public class CertificatePrivateKey : IId<string>, ICanChangeSpace, IMayHaveSpace
    {
        public CertificatePrivateKey(Certificate certificate)
        {
            Id = certificate.Id;
            SpaceId = certificate.SpaceId;
            EnvironmentIds = certificate.EnvironmentIds;
            TenantIds = certificate.TenantIds;
        }

        public string Id { get; }

        public SpaceId SpaceId { get; private set; }
        
        public ReferenceCollection<DeploymentEnvironmentId> EnvironmentIds { get; private set; }
        
        public ReferenceCollection<TenantId> TenantIds { get; private set; }

        /// <summary>
        /// Changes only this object's SpaceId. The Certificate it was built from keeps its own
        /// space.
        /// </summary>
        public void ChangeSpaceId(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }
    }
}
