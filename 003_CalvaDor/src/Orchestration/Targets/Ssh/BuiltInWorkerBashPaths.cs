/*
 * Supplies bash path settings for a built-in worker. The home directory comes from home
 * configuration, while the variable file names and the working directory are fixed. The other
 * paths throw NotImplementedException when read.
 */
using System;
using Octopus.Shared.Configuration;

namespace CalvaDor.Orchestration.Targets.Ssh
{
    public class BuiltInWorkerBashPaths : IBashPaths
    {
        readonly IHomeConfiguration homeConfiguration;

        public BuiltInWorkerBashPaths(IHomeConfiguration homeConfiguration)
        {
            this.homeConfiguration = homeConfiguration;
        }

        public string TentacleHome => homeConfiguration.HomeDirectory;

        public string TentacleApplications => throw new NotImplementedException();

        public string TentacleJournal => throw new NotImplementedException();

        public string TentacleInstanceName => throw new NotImplementedException();

        public string PlatformVariablesFilename => "Variables.Bash.secret";

        public string CommonVariablesFilename => "Variables.secret";

        public string WorkingDirectory => ".";
    }
}
