using Octopus.Core.Tasks;

namespace CalvaDor.Sagas;

/// <summary>
/// Names of the server tasks that a saga drives through the service bus rather than the task
/// queue. The task queue leaves them unallocated, and the cluster leaves them as they are when
/// their node goes missing.
/// </summary>
public class SagaServerTaskNames : ISagaServerTaskNames
{
    // The name the deleted spaces cleanup saga gives its task.
    const string DeleteSpaces = "DeleteSpaces";

    readonly DeleteSpacesSagaFeatureToggle deleteSpacesSagaFeatureToggle;

    public SagaServerTaskNames(DeleteSpacesSagaFeatureToggle deleteSpacesSagaFeatureToggle)
    {
        this.deleteSpacesSagaFeatureToggle = deleteSpacesSagaFeatureToggle;
    }

    public IEnumerable<string> GetNames()
    {
        // With the toggle off, "DeleteSpaces" is an ordinary server task that the queue must run.
        if (deleteSpacesSagaFeatureToggle.IsEnabled)
        {
            yield return DeleteSpaces;
        }
    }
}
