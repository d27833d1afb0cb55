/*
 * The outcomes a deletion rule can set: veto, special handling or implicit deletion.
 */
namespace Octopus.Core.Persistence.Database.Deletion;

public enum DeletionAction
{
    VetoDeletion,
    SpecialAction,
    ImplicitlyDelete,
}
