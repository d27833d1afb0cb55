namespace CalvaDor.ExecutionsV2.Model.Executions;

// This interface extends IGenericExecution so we can differentiate between the pattern where we use complex nServicebus sagas AND
// where we are using simple execution objects to handle all the steps.
public interface ICompletableGenericExecution<in TProps> : IGenericExecution<TProps>
{
    /// <summary>
    /// Lets a simple execution object signal that all its steps are done, as opposed to a saga.
    /// </summary>
    bool IsCompleted { get; }
}
