/*
 * Checks two step-planning rules: which current steps of an execution plan wait on a failure, and
 * how the deploy-release and email action definitions choose machines. The first test builds a
 * plan mostly from null arguments and lets the plan queue its own offline-drop step. It then mixes
 * that step with a failure-only step and a success-only step.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.DeployRelease;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Email;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Model.Machines;
using Octopus.Core.Orchestration;

namespace Octopus.Tests.Server;

public class FailureStepsTests
{
    [Fact]
    public void Only_failure_steps_wait_for_a_failure_and_the_offline_drop_step_runs_either_way()
    {
        // Only the deployment state and the name are real. The calls below must not reach the null
        // arguments, or the test would throw.
        var plan = new ExecutionPlan(null!, null!, new DeploymentState(), null!, null!, "", null!, null!, null!, null!, "Deploy");
        // The step this call adds is not put into CurrentSteps. It is taken from
        // State.PlannedSteps by the Dequeue below and placed among the current steps by hand.
        plan.AddCollectOfflineDropAsArtifactStepIfRequired(new CorrelationId("drop"));
        var notify = new PlannedStep(new CorrelationId("notify")) { Name = "Notify", Condition = ExecutionStepCondition.Failure };
        plan.CurrentSteps.Add(notify);
        plan.CurrentSteps.Add(plan.State.PlannedSteps.Dequeue());
        plan.CurrentSteps.Add(new PlannedStep(new CorrelationId("deploy")) { Name = "Deploy", Condition = ExecutionStepCondition.Success });

        // Assert.Single fails if the offline-drop step or the Success step is returned next to the
        // Failure step.
        Assert.Same(notify, Assert.Single(plan.CurrentStepsWithFailureRunConditions()));
    }

    [Fact]
    public void A_deploy_release_or_email_step_runs_once_without_target_roles_and_once_per_target_with_them()
    {
        foreach (var definition in new IDeploymentActionDefinition[] { new DeployReleaseActionDefinition(), new EmailDeploymentActionDefinition() })
        {
            // The second argument is null, so choosing machines must depend on the step alone.
            Assert.Equal(MachineSelection.None, definition.GetMachineSelection(new PlannedStep(new CorrelationId("s")), null!));
            Assert.Equal(MachineSelection.AllInTargetRoles, definition.GetMachineSelection(new PlannedStep(new CorrelationId("s")) { HasTargetRoles = true }, null!));
        }
    }
}
