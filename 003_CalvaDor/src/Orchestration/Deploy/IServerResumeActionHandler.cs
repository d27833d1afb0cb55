/*
 * Resumes an action command on the server side.
 */
namespace CalvaDor.Orchestration.Deploy
{
    public interface IServerResumeActionHandler
    {
        void Resume(ActionCommand command);
    }
}
