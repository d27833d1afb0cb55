using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Events.Bff.MessageContracts
{
    /// <summary>
    /// Each empty collection default means its filter is not applied. It is not a match-nothing
    /// condition.
    /// </summary>
    [ExperimentalAttribute]
    [MessageContract]
    public class GetUnpaginatedEventsBffRequest :
        IRequest<GetUnpaginatedEventsBffRequest, GetUnpaginatedEventsBffResponse>
    {
        /// <summary>
        /// Defaults to true, so internal events are returned unless the caller opts out.
        /// </summary>
        [Optional]
        public bool IncludeInternalEvents { get; set; } = true;

        [Optional]
        public IReadOnlyCollection<string> Regarding { get; set; } = ArraySegment<string>.Empty;

        [Optional]
        public IReadOnlyCollection<string> RegardingAny { get; set; } = Array.Empty<string>();

        [Optional]
        public IReadOnlyCollection<string> Users { get; set; } = Array.Empty<string>();

        [Optional]
        public IReadOnlyCollection<string> Projects { get; set; } = Array.Empty<string>();

        [Optional]
        public IReadOnlyCollection<string> Environments { get; set; } = Array.Empty<string>();

        [Optional]
        public IReadOnlyCollection<string> EventGroups { get; set; } = Array.Empty<string>();

        [Optional]
        public IReadOnlyCollection<string> EventCategories { get; set; } = Array.Empty<string>();

        [Optional]
        public IReadOnlyCollection<TenantId> Tenants { get; set; } = Array.Empty<TenantId>();

        [Optional]
        public IReadOnlyCollection<string> Tags { get; set; } = Array.Empty<string>();

        [Optional]
        public IReadOnlyCollection<string> DocumentTypes { get; set; } = Array.Empty<string>();

        [Optional]
        public IReadOnlyCollection<string> EventAgents { get; set; } = Array.Empty<string>();

        [Optional]
        public IReadOnlyCollection<string> ProjectGroups { get; set; } = Array.Empty<string>();

        /// <summary>
        /// When absent, the handler uses 100. Values are passed through without range checks here.
        /// </summary>
        [Optional]
        public int? Take { get; set; }

        /// <summary>
        /// Specifies a user to filter the results by, this may seem redundant with the Users list, but it is not.
        /// i.e. We want to be able to add additional users to look up without modifying the query itself. A good
        /// example of this is service accounts. When we filter events by user, we also want to include the service
        /// account events for the services owned by that user - so we can just add them to Users, without modifying
        /// the query; however sometimes someone just wants to view the events of a specific user.
        /// </summary>
        [Optional]
        public string User { get; set; }

        /// <summary>
        /// Included for URL compatibility
        /// </summary>
        [Optional]
        public SpaceId? SpaceId { get; set; }

        /// <summary>
        /// From and To are passed to the query as given. The bounds' inclusiveness is decided by
        /// IEventsQuery.
        /// </summary>
        [Optional]
        public DateTimeOffset? From { get; set; }

        [Optional]
        public DateTimeOffset? To { get; set; }

        /// <summary>
        /// FromAutoId and ToAutoId bound events by AutoId, the same value used as the tie-breaker
        /// after Occurred.
        /// </summary>
        [Optional]
        public long? FromAutoId { get; set; }

        [Optional]
        public long? ToAutoId { get; set; }

        /// <summary>
        /// Not read by the handler.
        /// </summary>
        [Optional]
        public bool? ExcludeDifference { get; set; }

        /// <summary>
        /// Comma separated list of document IDs (e.g. event IDs) to filter by.
        /// </summary>
        [Optional]
        public string Ids { get; set; }
    }
}
