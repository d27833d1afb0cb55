/*
 * Server-wide configuration document with a fixed singleton id value, a constant display name and
 * the server's URI.
 */
using Octopus.Data.Model;

namespace Octopus.Core.Model.Server
{
    public class ServerConfiguration : IDocument
    {
        public static string SingletonId = "serverconfig";
        public string Id { get; set; }
        public string Name => "Server Configuration";
        public string ServerUri { get; set; }
    }
}
