/*
 * Chooses whether a check reports exceptions as errors or as warnings.
 */
namespace CalvaDor.Orchestration.Health
{
    public enum ExceptionHandling
    {
        TreatExceptionsAsErrors,
        TreatExceptionsAsWarnings
    }
}
