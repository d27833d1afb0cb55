/*
 * Defines the contracts for the projects onboarding endpoint. The request carries only the space
 * id. The response always carries the project count and may carry a resource naming a single
 * project to continue with, giving its name, slug and logo link.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Onboarding.Bff.MessageContracts
{
    [MessageContract]
    public class GetProjectsOnboardingBffRequest : IRequest<GetProjectsOnboardingBffRequest, GetProjectsOnboardingBffResponse>
    {
        /// <summary>
        /// The protected parameterless constructor lets subclasses create an instance without
        /// supplying a space id, which leaves SpaceId unset.
        /// </summary>
        protected GetProjectsOnboardingBffRequest()
        {
        }

        public GetProjectsOnboardingBffRequest(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        [Required]
        public SpaceId SpaceId { get; protected set; }
    }

    [MessageContract]
    public class GetProjectsOnboardingBffResponse
    {
        public GetProjectsOnboardingBffResponse(int totalProjectsInSpace)
        {
            TotalProjectsInSpace = totalProjectsInSpace;
        }

        [Required]
        public int TotalProjectsInSpace { get; protected set; }

        /// <summary>
        /// The handler leaves this null unless onboarding is enabled, exactly one project exists,
        /// and there is no deployment and no runbook run.
        /// </summary>
        [Optional]
        public ContinueFirstProjectForOnboardingResource? ContinueFirstProject { get; set; }
    }

    public class ContinueFirstProjectForOnboardingResource
    {
        public ContinueFirstProjectForOnboardingResource(string name, string slug, Href logoUrl)
        {
            Name = name;
            Slug = slug;
            LogoUrl = logoUrl;
        }

        [Required]
        public string Name { get; protected set; }

        [Required]
        public string Slug { get; protected set; }

        [Optional]
        public Href LogoUrl { get; protected set; }
    }
}
