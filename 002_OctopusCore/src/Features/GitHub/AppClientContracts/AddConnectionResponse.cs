/*
 * Holds the id of a newly added connection, set once at construction and read-only afterwards.
 */
using Octopus.Core.Features.GitHub.MessageContracts;

namespace Octopus.Core.Features.GitHub.AppClientContracts
{
    public class AddConnectionResponse
    {
        public AddConnectionResponse(string connectionId)
        {
            ConnectionId = connectionId;
        }

        public string ConnectionId { get; }
    }
}
