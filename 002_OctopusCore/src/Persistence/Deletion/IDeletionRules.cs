/*
 * Looks up the deletion rule for a given relationship identifier.
 */
namespace Octopus.Core.Persistence.Deletion
{
    public interface IDeletionRules
    {
        DeletionRule GetRule(RelationshipIdentifier relationshipIdentifier);
    }
}
