/*
 * Sets whether one version of a compliance policy, named by slug and version string, is active. It
 * returns the affected CompliancePolicyVersionResource and needs no git ref.
 */
using System;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.CompliancePolicies.MessageContracts
{
    [MessageContract]
    public class ModifyCompliancePolicyVersionActivationStatusCommand : ICommand<ModifyCompliancePolicyVersionActivationStatusCommand, CompliancePolicyVersionResource>, ISystemScoped
    {
        /// <summary>
        /// The null! initializers only silence nullable warnings. After the protected constructor,
        /// these members stay null until a serializer or the public constructor fills them.
        /// </summary>
        [Required]
        public string Slug { get; set; } = null!;

        [Required]
        public string Version { get; set; } = null!;

        [Required]
        public bool IsActive { get; set; }

        protected ModifyCompliancePolicyVersionActivationStatusCommand() { }

        public ModifyCompliancePolicyVersionActivationStatusCommand(string slug, string version, bool isActive)
            : this()
        {
            Slug = slug;
            Version = version;
            IsActive = isActive;
        }
    }
}
