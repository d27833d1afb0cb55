/*
 * Resume handler that accepts any command and does nothing with it.
 */
namespace CalvaDor.Orchestration.Deploy
{
    public class NoResumeHandler : IServerResumeActionHandler
    {
        public void Resume(ActionCommand command)
        {
        }
    }
}
