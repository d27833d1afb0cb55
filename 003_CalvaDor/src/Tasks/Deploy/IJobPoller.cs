/*
 * Declares polling a job on an endpoint by ticket and returning a bool, with an activity log.
 */
namespace CalvaDor.Tasks.Deploy
{
    using Core.Model;
    using Shared.Activities;
    using Shared.Contracts;

    public interface IJobPoller
    {
        bool PollUntilJobHasFinished(MachineEndpoint endpoint, JobTicket ticket, IActivityLog log);
    }
}
