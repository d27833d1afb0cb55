/*
 * Message contracts for asking about one project's onboarding status. The request names the space
 * and the project, with an optional git ref. The response answers with flags about the project and
 * its space, plus a list of target roles.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.UserOnboarding.MessageContracts
{
    [MessageContract]
    public class GetProjectStatusRequest : IRequest<GetProjectStatusRequest, GetProjectStatusResponse>
    {
        [Required]
        public SpaceId SpaceId { get; set; } = null!;
        [Required]
        public ProjectName ProjectName { get; set; } = null!;
        /// <summary>
        /// Marked Optional, so callers may leave it out. In that case it keeps its default of null
        /// despite the null! initialiser.
        /// </summary>
        [Optional]
        public GitUnknownRef GitRef { get; set; } = null!;
    }
    
    [MessageContract]
    public class GetProjectStatusResponse
    {
        /// <summary>
        /// The parameter order differs from the order in which the properties are declared:
        /// cloudTargetDiscoveryEnabled and isVersionControlled come before unassociatedTargetRoles.
        /// Positional callers must follow this constructor's order, or two adjacent bools could
        /// silently land in the wrong properties.
        /// </summary>
        public GetProjectStatusResponse(bool hasBeenSuccessfullyDeployed, bool hasSteps, bool hasRunbooks, bool spaceHasSuccessfulDeployments, bool spaceHasEnvironments, bool hasStepsThatRequireTargets, bool cloudTargetDiscoveryEnabled, bool isVersionControlled, List<string> unassociatedTargetRoles, bool spaceHasKubernetesTarget, bool spaceHasArgoCDInstance)
        {
            HasBeenSuccessfullyDeployed = hasBeenSuccessfullyDeployed;
            HasSteps = hasSteps;
            HasRunbooks = hasRunbooks;
            SpaceHasSuccessfulDeployments = spaceHasSuccessfulDeployments;
            SpaceHasEnvironments = spaceHasEnvironments;
            HasStepsThatRequireTargets = hasStepsThatRequireTargets;
            CloudTargetDiscoveryEnabled = cloudTargetDiscoveryEnabled;
            IsVersionControlled = isVersionControlled;
            UnassociatedTargetRoles = unassociatedTargetRoles;
            SpaceHasKubernetesTarget = spaceHasKubernetesTarget;
            SpaceHasArgoCDInstance = spaceHasArgoCDInstance;
        }

        [Required]
        public bool HasBeenSuccessfullyDeployed { get; set; }
        [Required]
        public bool HasSteps { get; set; }
        [Required]
        public bool HasRunbooks { get; set; }
        [Required]
        public bool SpaceHasSuccessfulDeployments { get; set; }
        [Required]
        public bool SpaceHasEnvironments { get; set; }
        [Required]
        public bool HasStepsThatRequireTargets { get; set; }
        /// <summary>
        /// The constructor stores the caller's list reference as it is. Later changes that the
        /// caller makes to that list will show up in this response.
        /// </summary>
        [Required]
        public List<string> UnassociatedTargetRoles { get; set; }
        [Required]
        public bool CloudTargetDiscoveryEnabled { get; set; }
        [Required]
        public bool IsVersionControlled { get; set; }
        [Required]
        public bool SpaceHasKubernetesTarget { get; set; }
        [Required]
        public bool SpaceHasArgoCDInstance { get; set; }
    }
}
