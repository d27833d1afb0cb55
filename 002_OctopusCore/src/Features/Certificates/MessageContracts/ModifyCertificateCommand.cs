/*
 * Command message for changing a certificate's name, notes and scoping within a space. It is
 * answered with a ModifyCertificateResponse holding the updated resource. SpaceId, Id and Name are
 * required. Environment, tenant and tag references are optional and start as empty collections.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Certificates;
using Octopus.Core.Model.Tenants;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Certificates.MessageContracts
{
    [MessageContract]
    public class ModifyCertificateCommand : ICommand<ModifyCertificateCommand, ModifyCertificateResponse>, ISpaceScoped
    {
        protected ModifyCertificateCommand()
        {
        }

        /// <summary>
        /// The initializer runs for both constructors, so this collection is non-null even when a
        /// caller supplies no environments.
        /// </summary>
        [Optional]
        public ReferenceCollection<DeploymentEnvironmentId> EnvironmentIds { get; set; } = new();

        [Optional]
        public ReferenceCollection<TenantId> TenantIds { get; set; } = new();

        [Optional]
        public ReferenceCollection TenantTags { get; set; } = new();

        public ModifyCertificateCommand(SpaceId spaceId, CertificateId id, string name)
        {
            SpaceId = spaceId;
            Id = id;
            Name = name;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public CertificateId Id { get; set; }

        /// <summary>
        /// Name has a Name validation attribute in addition to Required.
        /// </summary>
        [Required, Name]
        public string Name { get; set; }

        /// <summary>
        /// Nullable, so leaving it unset stays distinct from choosing any TenantedDeploymentMode
        /// value.
        /// </summary>
        [Optional]
        public TenantedDeploymentMode? TenantedDeploymentParticipation { get; set; }

        [Optional]
        public string Notes { get; set; }
    }

    [MessageContract]
    public class ModifyCertificateResponse
    {
        protected ModifyCertificateResponse()
        {
        }

        public ModifyCertificateResponse(Resources.CertificateResource resource)
        {
            Resource = resource;
        }

        [Required]
        public Resources.CertificateResource Resource { get; set; }
    }
}
