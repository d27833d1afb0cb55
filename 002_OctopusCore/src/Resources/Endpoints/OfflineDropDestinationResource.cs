/*
 * Holds an offline drop's destination type and optional folder path.
 */
namespace Octopus.Core.Resources.Endpoints
{
    public class OfflineDropDestinationResource
    {
        public OfflineDropDestinationType DestinationType { get; set; }
        public string? DropFolderPath { get; set; }
    }
}
