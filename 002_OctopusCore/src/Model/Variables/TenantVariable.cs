/*
 * Models one stored tenant variable: a single property value for an owner, plus the set of
 * deployment environments it is limited to. The public constructor raises an added domain event,
 * ChangeValue raises a value-changed event, and RaiseDeleted raises a deleted event at most once.
 * Both scope-changing methods keep IsScoped in step with whether any scopes exist. IsConnected and
 * GetOrphanedScopes compare the scopes with a map from owner id to that owner's connected
 * environments.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Autofac;
using Newtonsoft.Json;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Variables;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Variables.Events;

namespace Octopus.Core.Model.Variables;

[Table("TenantVariable")]
public class TenantVariable : Aggregate, IDocument, IDocument<string>, ICanBePersisted, INamed, IRelatedDocuments, ICanChangeSpace, IMayHaveSpace
{
    public IReadOnlyCollection<TenantVariableScope> VariableScopes { get; private set; } = new List<TenantVariableScope>();

    /// <summary>
    /// The value sits inside this nested object, which is left out of the aggregate's JSON; the
    /// NotMapped Value property reads and initialises it.
    /// </summary>
    [JsonIgnore]
    private JsonColumn Json { get; init; } = new();

    [JsonConstructor]
    protected TenantVariable() { }

    public TenantVariable(SpaceId spaceId, string id, TenantVariableSetOwnerType ownerType, string ownerId)
    {
        SpaceId = spaceId;
        Id = id;
        OwnerType = ownerType;
        OwnerId = ownerId;
        
        // Only this constructor raises the added event; the protected JSON constructor raises
        // none.
        DomainEvents.Raise(new TenantVariableAddedDomainEvent(this));
    }
    
    public string Id { get; private set; }

    [JsonIgnore]
    string INamed.Name => Id;

    public TenantId TenantId { get; init; }
    public string OwnerId { get; private set; }
    public TenantVariableSetOwnerType OwnerType { get; private set; }
    public string VariableTemplateId { get; init; }

    public void ChangeValue(PropertyValue value)
    {
        // The old value is read before the overwrite so the event can carry both the old and the
        // new value.
        var oldVal = Value;
        Json.Value = value;
        DomainEvents.Raise(new TenantVariableValueChangedDomainEvent(this, oldVal));
    }
    
    public void ChangeVariableScopes(IEnumerable<DeploymentEnvironmentId> newEnvironmentIds)
    {
        // Distinct drops repeated environment ids, and each scope copies this variable's Id,
        // TenantId, OwnerId and VariableTemplateId as they are at call time. For example, [E1, E1,
        // E2] gives two scopes and IsScoped true, while an empty input gives no scopes and
        // IsScoped false.
        VariableScopes = newEnvironmentIds
            .Distinct()
            .Select(environmentId => new TenantVariableScope(Id, TenantId, OwnerId, VariableTemplateId, environmentId))
            .ToList();

        IsScoped = VariableScopes.Any();
    }
    
    public void ChangeVariableScopes(IReadOnlyCollection<TenantVariableScope> newScopes)
    {
        // The given scopes are kept as they are, with no de-duplication and no rebuilding of their
        // ids.
        VariableScopes = newScopes;
        IsScoped = VariableScopes.Any();
    }

    public override void RaiseDeleted()
    {
        // This check means repeated calls queue only one deleted event.
        if (DomainEvents.Any(e => e is TenantVariableDeletedDomainEvent))
            return;

        DomainEvents.Raise(new TenantVariableDeletedDomainEvent(this));
    }
    
    public SpaceId SpaceId{ get; private set; }

    [NotMapped]
    public PropertyValue Value
    {
        get => Json.Value;
        init => Json.Value = value;
    }

    public string RelatedDocumentId { get; set; }

    [JsonIgnore]
    public IEnumerable<(string relatedDocumentId, Type type)> RelatedDocuments
    {
        get
        {
            // At most one related document is yielded: the value itself, and only when it is not
            // sensitive and has the form of an account id.
            if (!Value.IsSensitive && SpaceAccount.LooksLikeAnAccountId(Value.Value))
                yield return (Value.Value, typeof(SpaceAccount));
        }
    }

    public void ChangeSpaceId(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    [ExcludeFromAuditDiff]
    public bool IsScoped { get; private set; }

    public TenantVariable Clone(string newId, TenantId newTenantId)
    {
        // The new variable raises its own added event. TenantId is set by the initializer before
        // ChangeVariableScopes runs, so the rebuilt scopes carry newId and newTenantId.
        var clone = new TenantVariable(SpaceId, newId, OwnerType, OwnerId)
        {
            TenantId = newTenantId,
            VariableTemplateId = VariableTemplateId,
            Value = Value,
            RelatedDocumentId = RelatedDocumentId,
            LastModified = LastModified
        };

        clone.ChangeVariableScopes(VariableScopes.Select(s => s.EnvironmentId));
        return clone;
    }
    
    public bool IsConnected(IReadOnlyDictionary<string, ReferenceCollection<DeploymentEnvironmentId>> connections)
    {
        //for tenant variables we want to see connections only if the scope is not set
        //otherwise, we want to see whether any of the scope environments is included as a connection
        if (VariableScopes.None())
            return connections.ContainsKey(OwnerId);

        // With scopes present, a missing owner entry gives an empty collection, so the result is
        // false. For example, scopes {E1, E2} with connections[owner] = {E2} gives true.
        var connectedEnvironments = connections.GetValueOrDefault(OwnerId, new ReferenceCollection<DeploymentEnvironmentId>());
        return VariableScopes.Any(scope => connectedEnvironments.Contains(scope.EnvironmentId));
    }
    
    public IReadOnlyCollection<TenantVariableScope> GetOrphanedScopes(IReadOnlyDictionary<string, ReferenceCollection<DeploymentEnvironmentId>> connections)
    {
        // Unlike IsConnected, there is no special case here: no scopes gives an empty result, and
        // a missing owner entry makes every scope orphaned.
        var connectedEnvironments = connections.GetValueOrDefault(OwnerId, new ReferenceCollection<DeploymentEnvironmentId>());
        return VariableScopes.Where(scope => !connectedEnvironments.Contains(scope.EnvironmentId)).ToList();
    }

    internal class JsonColumn : IDeepCloneable<JsonColumn>
    {
        public PropertyValue Value { get; set; }
        /// <summary>
        /// The copy holds Value.DeepClone() rather than the same value instance.
        /// </summary>
        public JsonColumn DeepClone() => new() { Value = Value.DeepClone() };
    }
}
