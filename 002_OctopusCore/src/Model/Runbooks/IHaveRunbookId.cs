/*
 * Exposes a read-only runbook id as a plain string rather than a typed id.
 */
namespace Octopus.Core.Model.Runbooks
{
    public interface IHaveRunbookId
    {
        string RunbookId { get; }
    }
}
