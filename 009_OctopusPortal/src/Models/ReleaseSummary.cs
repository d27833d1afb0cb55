/*
 * Pairs a release id with its version.
 */
namespace Octopus.Portal.Models
{
    public class ReleaseSummary
    {
        /// <summary>
        /// The parameterless constructor leaves both properties null.
        /// </summary>
        public ReleaseSummary()
        {
        }

        public ReleaseSummary(string releaseId, string version)
        {
            Id = releaseId;
            Version = version;
        }

        public string Id { get; set; }

        public string Version { get; set; }
    }
}
