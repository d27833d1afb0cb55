using System;
using System.Security.Cryptography;
using System.Text;
using Octopus.Core.Configuration;

namespace Octopus.Core.Orchestration.Logging
{
    public class ServerInstanceUniqueToken : IServerInstanceUniqueToken
    {
        /// <summary>
        /// The first 16 hex characters of the SHA-256 hash of the node name are followed by the 32
        /// hex characters of a new GUID, giving 48 characters in all. The prefix is stable per
        /// node, and the suffix differs on each construction.
        /// </summary>
        public ServerInstanceUniqueToken(IServerNodeName serverNodeName)
        {
            // Generate a token for logging purposes that's unique to the running process.
            // Uses a prefix of a hash of the server node name, and a suffix of a random guid.
            using (var hash = SHA256.Create())
            {
                var machineNameHash = Convert.ToHexString(hash.ComputeHash(Encoding.UTF8.GetBytes(serverNodeName.ServerNodeName)));
                // Math.Min only guards the slice, because a SHA-256 hex string is always 64
                // characters long.
                var machineNameComponent = machineNameHash[..Math.Min(16, machineNameHash.Length)];
                var bigGuidString = Convert.ToHexString(Guid.NewGuid().ToByteArray());
                UniqueTokenForRunningProcess = machineNameComponent + bigGuidString;
            }
        }

        public string UniqueTokenForRunningProcess { get; private set; }
    }
}
