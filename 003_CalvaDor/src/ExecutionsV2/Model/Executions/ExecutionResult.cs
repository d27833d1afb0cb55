/*
 * An empty base record for the typed results carried in an outcome's Results.
 */
namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public abstract record ExecutionResult
    {
    }
}
