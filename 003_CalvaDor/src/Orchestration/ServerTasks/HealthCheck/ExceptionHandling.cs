/*
 * Chooses whether caught exceptions are treated as errors or as warnings.
 */
namespace CalvaDor.Orchestration.ServerTasks.HealthCheck
{
    public enum ExceptionHandling
    {
        TreatExceptionsAsErrors, TreatExceptionsAsWarnings
    }
}
