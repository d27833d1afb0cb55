namespace Octopus.Core.Resources
{
    /// <summary>
    /// This class captures well known properties that are specific to Deployment Steps
    /// </summary>
    public class DeploymentStepProperties
    {
        /// <summary>
        /// Members take the implicit values 0 and 1, so reordering them changes any stored numeric
        /// value.
        /// </summary>
        public enum HealthCheckType
        {
            FullHealthCheck,
            ConnectionTest
        }

        public enum HealthCheckIncludeMachinesInDeployment
        {
            DoNotAlterMachines,
            IncludeCheckedMachines
        }

        public enum HealthCheckErrorHandling
        {
            TreatExceptionsAsErrors,
            TreatExceptionsAsWarnings
        }
    }
}
