/*
 * Progress of the deleted spaces clean-up: running or complete.
 */
namespace Octopus.Core.Model.Spaces
{
    public enum DeletedSpacesCleanupState
    {
        Running,
        Complete
    }
}
