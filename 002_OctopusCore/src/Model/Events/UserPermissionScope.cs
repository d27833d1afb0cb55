/*
 * Persistable record pairing a user and permission with a space, project, environment, tenant and
 * project group scope.
 */
using Octopus.Core.Resources;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Events;

public record UserPermissionScope(string UserId, Permission Permission, SpaceId SpaceId, string ProjectId, string EnvironmentId, string TenantId, string ProjectGroupId) : ICanBePersisted, IAmExcludedFromAuditFilterDocumentTypes;
