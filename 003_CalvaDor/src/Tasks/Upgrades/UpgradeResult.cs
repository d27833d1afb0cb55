/*
 * Holds the outcome of upgrading one tentacle, fixed at construction: its endpoint URI, the error
 * if any and a version string. Success depends only on Error being null, so a result without an
 * error counts as successful whatever Version holds.
 */
using System;

namespace CalvaDor.Tasks.Upgrades
{
    public class UpgradeResult
    {
        private readonly Uri endpoint;
        private readonly Exception error;
        private readonly string version;

        public UpgradeResult(Uri endpoint, Exception error, string version)
        {
            this.endpoint = endpoint;
            this.error = error;
            this.version = version;
        }

        public Uri TentacleUri
        {
            get { return endpoint; }
        }

        public Exception Error
        {
            get { return error; }
        }

        public string Version
        {
            get { return version; }
        }

        public bool Success
        {
            get { return Error == null; }
        }
    }
}
