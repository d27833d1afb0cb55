namespace CalvaDor.Extensibility.Extensions.Infrastructure;

/// <summary>
/// Work done once the database is ready at start-up: every Execute runs first, then every
/// PostExecute.
/// </summary>
public interface IExecuteWhenDatabaseInitializes
{
    Task Execute(CancellationToken cancellationToken);

    void PostExecute();
}

/// <summary>
/// Base of the start-up database work that has nothing to do after every Execute has run, unless
/// it says otherwise.
/// </summary>
public abstract class ExecuteWhenDatabaseInitializes : IExecuteWhenDatabaseInitializes
{
    public abstract Task Execute(CancellationToken cancellationToken);

    public virtual void PostExecute()
    {
    }
}
