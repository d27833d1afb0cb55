/*
 * Response contract that wraps the intents resource, which may be null when the project has none
 * stored.
 */
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.ProjectIntents.Bff.MessageContracts
{
    [MessageContract]
    public class GetProjectIntentsBffResponse
    {
        public GetProjectIntentsBffResponse(ProjectIntentsResource projectIntents)
        {
            ProjectIntents = projectIntents;
        }

        /// <summary>
        /// Marked optional because the handler sends null when no intents document matches the
        /// project.
        /// </summary>
        [Optional]
        public ProjectIntentsResource ProjectIntents { get; set; }
    }
}
