/*
 * Chooses between partial and exact matching when searching identities.
 */
namespace Octopus.Core.Repositories
{
    public enum IdentitySearchMode
    {
        PartialMatch,
        ExactMatch
    }
}
