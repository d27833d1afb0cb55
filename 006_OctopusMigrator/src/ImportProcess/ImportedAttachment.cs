/*
 * Pairs an attachment's raw bytes with its key, both set once when it is built.
 */
namespace Octopus.Migrator.ImportProcess
{
    public class ImportedAttachment
    {
        public ImportedAttachment(byte[] bytes, string key)
        {
            Bytes = bytes;
            Key = key;
        }

        public byte[] Bytes { get; }
        public string Key { get; }
    }
}
