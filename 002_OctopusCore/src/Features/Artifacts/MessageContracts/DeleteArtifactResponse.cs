/*
 * Empty reply confirming that a DeleteArtifactCommand was handled; it carries no data.
 */
using CalvaDor.MessageContracts;
namespace Octopus.Core.Features.Artifacts.MessageContracts
{
    [MessageContract]
    public class DeleteArtifactResponse
    {
        public DeleteArtifactResponse()
        {
        }
    }
}
