/*
 * Executes an action command on the server side.
 */
namespace CalvaDor.Orchestration.Deploy
{
    public interface IServerActionHandler
    {
        void Execute(ActionCommand command);
    }
}
