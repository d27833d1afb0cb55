/*
 * What a related document's deletion does: veto it, take a special action, or delete implicitly.
 */
namespace Octopus.Core.Persistence.Deletion
{
    public enum DeletionAction
    {
        VetoDeletion,
        SpecialAction,
        ImplicitlyDelete
    }
}
