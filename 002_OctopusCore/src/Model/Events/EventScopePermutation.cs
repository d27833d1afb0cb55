/*
 * Declares a record pairing an id with a space, project, environment and tenant id, so it can be
 * persisted and queried.
 */
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Events
{
    public record EventScopePermutation(string Id, SpaceId SpaceId, string ProjectId, string EnvironmentId, string TenantId) : ICanBePersisted,
        IAmExcludedFromAuditFilterDocumentTypes;
}
