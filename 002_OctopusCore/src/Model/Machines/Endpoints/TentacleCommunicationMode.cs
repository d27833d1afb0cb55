/*
 * Agent communication direction; Polling is first, so a zero value means polling.
 */
namespace Octopus.Core.Model.Machines.Endpoints;

public enum TentacleCommunicationMode
{
    Polling,
    Listening
}
