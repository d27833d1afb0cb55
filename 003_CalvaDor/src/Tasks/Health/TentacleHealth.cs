/*
 * Holds the outcome of checking one tentacle, fixed at construction: its URI and either the
 * HealthResult or the Exception raised by the check. Readers treat a non-null Error as a failure,
 * and Health can be null in that case.
 */
using System;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.Tasks.Health
{
    public class TentacleHealth
    {
        private readonly Uri tentacleUri;
        private readonly HealthResult health;
        private readonly Exception error;

        public TentacleHealth(Uri tentacleUri, HealthResult health, Exception error)
        {
            this.tentacleUri = tentacleUri;
            this.health = health;
            this.error = error;
        }

        public Uri TentacleUri
        {
            get { return tentacleUri; }
        }

        public HealthResult Health
        {
            get { return health; }
        }

        public Exception Error
        {
            get { return error; }
        }
    }
}
