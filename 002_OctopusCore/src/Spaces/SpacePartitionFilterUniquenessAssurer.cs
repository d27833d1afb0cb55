/*
 * Hands out increasing numbers from one shared static counter, starting at 0 and restarting at 0
 * after Reset.
 */
namespace Octopus.Core.Spaces
{
    public static class SpacePartitionFilterUniquenessAssurer
    {
        static uint currentUniquenessIdentified;

        public static uint GetNextUniquenessIdentifier()
        {
            return currentUniquenessIdentified++;
        }

        public static void Reset()
        {
            currentUniquenessIdentified = 0;
        }
    }
}
