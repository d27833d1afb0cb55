/*
 * A settable pair of a key and the id of its owner.
 */
namespace Octopus.Migrator.ImportProcess
{
    public class KeyAndOwner
    {
        public string Key { get; set; }
        public string OwnerId { get; set; }
    }
}
