/*
 * Publishes the compliance policy found by Slug on GitRef as the given Version and answers with a
 * CompliancePolicyVersionResource. That is the same result type that the version list and
 * activation messages use.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.CompliancePolicies.MessageContracts
{
    [MessageContract]
    public class PublishCompliancePolicyCommand : ICommand<PublishCompliancePolicyCommand, CompliancePolicyVersionResource>, ISystemScoped
    {
        [Required]
        public string Slug { get; set; } = null!;

        [Required]
        public GitUnknownRef GitRef { get; set; } = null!;

        [Required]
        public string Version { get; set; } = null!;

        protected PublishCompliancePolicyCommand() { }

        /// <summary>
        /// This chains to the empty protected constructor and then assigns all three required
        /// members, so none of them keeps its null! default.
        /// </summary>
        public PublishCompliancePolicyCommand(string slug, GitUnknownRef gitRef, string version)
            : this()
        {
            Slug = slug;
            GitRef = gitRef;
            Version = version;
        }
    }
}
