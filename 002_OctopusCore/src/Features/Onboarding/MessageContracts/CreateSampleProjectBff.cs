/*
 * Defines the command that asks for a sample project in a space, carrying the space id, the name
 * to give the project and a Guid reference, together with the response that returns the created
 * project as a resource.
 */
using System;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Onboarding.MessageContracts
{
    [MessageContract]
    public class CreateSampleProjectBffCommand : ICommand<CreateSampleProjectBffCommand, CreateSampleProjectBffResponse>
    {
        public CreateSampleProjectBffCommand(SpaceId spaceId, string sampleProjectName, Guid sampleProjectReference)
        {
            SpaceId = spaceId;
            SampleProjectName = sampleProjectName;
            SampleProjectReference = sampleProjectReference;
        }

        [Required] public SpaceId SpaceId { get; set; }

        [Required] public string SampleProjectName { get; set; }

        /// <summary>
        /// All three command properties are marked required and, unlike the onboarding request
        /// contract, have public setters.
        /// </summary>
        [Required] public Guid SampleProjectReference { get; set; }
    }
    
    [MessageContract]
    public class CreateSampleProjectBffResponse
    {
        public CreateSampleProjectBffResponse(ProjectResource projectResource)
        {
            Project = projectResource;
        }

        [Required] public ProjectResource Project { get; set; }
    }
}
