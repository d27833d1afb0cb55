/*
 * Runs one script step on one machine. It first gathers the variables for that step and machine,
 * then hands the script and those variables to the script runner, which blocks until the Tentacle
 * reports a result.
 */
using Octopus.Core.Model;
using Octopus.Shared.Activities;

namespace CalvaDor.Tasks.Deploy
{
    public class RunScriptOnTentacleActivity : Activity<RunScriptOnTentacleActivity.Message>
    {
        private readonly IScriptRunner scriptRunner;

        public RunScriptOnTentacleActivity(IScriptRunner scriptRunner)
        {
            this.scriptRunner = scriptRunner;
        }

        public override System.Threading.Tasks.Task Execute(Message message)
        {
            return StartNew(() =>
            {
                Log.Info("Begin script run");
                // Passing the machine means the variable set can include values specific to this
                // machine, unlike the step-level set used for parallelism.
                var variables = message.Context.GatherVariables(new VariableCriteria { Machine = message.Machine, Step = message.Step });
                EnsureNotCanceled();
                // A failure surfaces as an exception from RunScript, which ends this task as
                // failed.
                scriptRunner.RunScript(message.Machine.Endpoint, message.Step.Script, variables.AsList(), Log);
            });
        }

        public class Message : ActivityMessage
        {
            public IDeploymentContext Context { get; set; }
            public ScriptStep Step { get; set; }
            public Machine Machine { get; set; }
        }
    }
}
