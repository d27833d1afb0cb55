/*
 * Holds a node's listen prefixes and its SSL and request-logging switches.
 */
namespace Octopus.Core.Model.Clustering
{
    public class CalvaDorNodeConfiguration
    {
        public string[] ListenPrefixes { get; set; }
        public bool ForceSSL { get; set; }
        public bool RequestLoggingEnabled { get; set; }
    }
}
