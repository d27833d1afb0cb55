/*
 * Holds an artifact's name and path, fixed at construction, plus a Length that callers can set
 * later.
 */
namespace Octopus.Worker.Scripting
{
    public class CollectedArtifact
    {
        readonly string name;
        readonly string path;

        public CollectedArtifact(string name, string path)
        {
            this.name = name;
            this.path = path;
        }

        public string Name => name;

        public string Path => path;

        public long Length { get; set; }
    }
}
