/*
 * Stops a deployment for manual intervention when a manual step applies to the current
 * environment. It pauses the deployment's task and sets WasPaused on the message. It also stores a
 * bookmark holding the current UTC time and the step id on the persisted deployment.
 */
using System;
using Octopus.Core.Model;
using Octopus.Core.Persistance;
using Octopus.Shared.Activities;
using Octopus.Shared.Time;

namespace CalvaDor.Tasks.Deploy
{
    public class PauseDeploymentActivity : Activity<PauseDeploymentActivity.Message>
    {
        readonly IUnitOfWorkFactory unitOfWork;
        readonly IClock clock;
        private readonly ITaskRunner taskRunner;

        public PauseDeploymentActivity(IUnitOfWorkFactory unitOfWork, IClock clock, ITaskRunner taskRunner)
        {
            this.unitOfWork = unitOfWork;
            this.clock = clock;
            this.taskRunner = taskRunner;
        }


        public override System.Threading.Tasks.Task Execute(Message message)
        {
            return StartNew(() =>
            {
                ManualStep step = message.Step;
                IDeploymentContext context = message.Context;

                // An empty Environments list means the step applies to every environment, so only
                // a non-empty list that lacks this environment leads to skipping the pause.
                if (step.Environments.Count > 0 && !step.Environments.Contains(context.Deployment.EnvironmentId))
                {
                    Log.Info("This manual step does not apply to the current environment. There is no need to pause.");
                    return;
                }

                Log.Info("Pausing the deployment for manual intervention");
                taskRunner.Pause(context.Task);
                // The caller reads this flag after awaiting and stops running further steps when
                // it is true.
                message.WasPaused = true;

                unitOfWork.InSession(session =>
                {
                    // The deployment is loaded again inside the session so the new bookmark is
                    // added to that session's copy.
                    var deployment = session.Load<Deployment>(context.Deployment.Id);
                    deployment.Bookmarks.Add(new ManualStepBookmark(clock.GetUtcTime(), step.Id));
                });
            });
        }

        public class Message : ActivityMessage
        {
            public IDeploymentContext Context { get; set; }
            public ManualStep Step { get; set; }
            public bool WasPaused { get; set; }
        }
    }
}
