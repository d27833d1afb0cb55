/*
 * Looks up delete, veto and special rules by relationship identifier, each in Try form with a
 * nullable out rule.
 */
namespace Octopus.Core.Persistence.Database.Deletion;

public interface IDeletionRules
{
    bool TryGetDeleteRule(RelationshipIdentifier relationshipIdentifier, out IDeletionRule? rule);
    bool TryGetVetoRule(RelationshipIdentifier relationshipIdentifier, out IDeletionRule? rule);
    bool TryGetSpecialRule(RelationshipIdentifier relationshipIdentifier, out IDeletionRule? rule);
}
