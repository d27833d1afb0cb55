/*
 * Base shape shared by the step package detail responses, carrying descriptive fields, execution
 * flags, API links and the cloud types supported for target discovery.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.StepPackages;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.StepPackages.MessageContracts
{
    public abstract class StepPackageDetailResponseBase
    {
        /// <summary>
        /// This constructor is the only place that can set the four get-only properties;
        /// ExecutionLocation, RequiresTargetRole, CanRunInExecutionContainer and
        /// TargetDiscoveryCloudConnectionTypes cannot change afterwards.
        /// </summary>
        protected StepPackageDetailResponseBase(string name, string description, string version, bool prerelease, string releaseNotesUrl, ExecutionLocation executionLocation, bool requiresTargetRole, bool canRunInExecutionContainer, LinkCollection links, CloudConnectionType[] targetDiscoveryCloudConnectionTypes)
        {
            Name = name;
            Description = description;
            Version = version;
            Prerelease = prerelease;
            ReleaseNotesUrl = releaseNotesUrl;
            ExecutionLocation = executionLocation;
            RequiresTargetRole = requiresTargetRole;
            CanRunInExecutionContainer = canRunInExecutionContainer;
            Links = links;
            TargetDiscoveryCloudConnectionTypes = targetDiscoveryCloudConnectionTypes;
        }

        /// <summary>
        /// Instances built here keep false flags, the default ExecutionLocation and a null cloud
        /// type array, because those properties have no setters.
        /// </summary>
        protected StepPackageDetailResponseBase()
        {
        }

        [Required]
        public string Name { get; set; }

        [Required]
        public string Description { get; set; }

        [Required]
        public string Version { get; set; }

        [Required]
        public bool Prerelease { get; set; }

        [Optional]
        public string ReleaseNotesUrl { get; set; }

        [Required]
        public ExecutionLocation ExecutionLocation { get; }

        [Required]
        public bool RequiresTargetRole { get; }

        [Required]
        public bool CanRunInExecutionContainer { get; }

        [Required]
        public LinkCollection Links { get; set; }

        /// <summary>
        /// May be null or empty when a package supports no discovery account types.
        /// </summary>
        [Optional]
        public CloudConnectionType[] TargetDiscoveryCloudConnectionTypes { get; }
    }
}
