using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Machines;

namespace Octopus.Core.Resources.Endpoints
{
    /// <summary>
    /// An offline drop: the package is written to Destination (or the bare DropFolderPath) for
    /// someone to carry to the machine.
    /// </summary>
    public class OfflineDropEndpointResource : EndpointResource
    {
        public override CommunicationStyle CommunicationStyle => CommunicationStyle.OfflineDrop;

        public OfflineDropDestinationResource? Destination { get; set; }
        public string? DropFolderPath { get; set; }
        public SensitiveValue? SensitiveVariablesEncryptionPassword { get; set; }
        public string ApplicationsDirectory { get; set; } = null!;
        public string OctopusWorkingDirectory { get; set; } = null!;
    }
}
