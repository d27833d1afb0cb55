/*
 * Settable record that pairs an endpoint description and a Squid value with the Hash and Size
 * expected of a downloaded file.
 */
using System.Security.Cryptography;
using Octopus.Platform.Deployment.Messages.FileTransfer;
using Octopus.Platform.Diagnostics;
using Pipefish.Supervision;

namespace CalvaDor.Orchestration.Deploy.Acquire
{
    public class TentacleDownloadVerification
    {
        public string EndpointDescription { get; set; }

        public string Squid { get; set; }

        public string Hash { get; set; }

        public long Size { get; set; }
    }
}
