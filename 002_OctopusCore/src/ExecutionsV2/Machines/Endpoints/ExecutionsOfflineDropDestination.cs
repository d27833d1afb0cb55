/*
 * Pairs an offline drop destination type with an optional folder path. Unlike the identifiers on
 * ExecutionsEndpoint, a null path stays null.
 */
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace Octopus.Core.ExecutionsV2.Machines.Endpoints;

[GenerateIDeepCloneable]
[GenerateIEquatable]
public partial class ExecutionsOfflineDropDestination
{
    public ExecutionsOfflineDropDestination(ExecutionsOfflineDropDestinationType offlineDropDestinationType, string? dropFolderPath)
    {
        OfflineDropDestinationType = offlineDropDestinationType;
        DropFolderPath = dropFolderPath;
    }

    public ExecutionsOfflineDropDestinationType OfflineDropDestinationType { get; private set; }
    public string? DropFolderPath { get; private set; }
}
