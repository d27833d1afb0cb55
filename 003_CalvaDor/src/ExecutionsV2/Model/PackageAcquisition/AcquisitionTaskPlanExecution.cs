/*
 * Holds the identity of one acquisition task plan execution, the process and step executions it
 * belongs to, and the planned acquisition task plan it carries. Constructors set every property,
 * and the setters are private after that.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.Duplicated;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

namespace CalvaDor.ExecutionsV2.Model.PackageAcquisition;

public class AcquisitionTaskPlanExecution
{
    public AcquisitionTaskPlanExecutionId Id { get; private set; }
    public ProcessExecutionId ProcessExecutionId { get; private set; }
    public StepExecutionId StepExecutionId { get; private set; }
    public PlannedV2<AcquisitionTaskPlan> AcquisitionTaskPlan { get; private set; }

    public AcquisitionTaskPlanExecution(
        AcquisitionTaskPlanExecutionId id,
        ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId,
        PlannedV2<AcquisitionTaskPlan> acquisitionTaskPlan
    )
    {
        Id = id;
        ProcessExecutionId = processExecutionId;
        StepExecutionId = stepExecutionId;
        AcquisitionTaskPlan = acquisitionTaskPlan;
    }

    /// <summary>
    /// Accepts the older Planned form and rebuilds it as PlannedV2 from its WorkItem, Name and
    /// CorrelationId, then hands off to the primary constructor, so an execution built from either
    /// form stores its plan the same way.
    /// </summary>
    public AcquisitionTaskPlanExecution(
        AcquisitionTaskPlanExecutionId id,
        ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId,
        Planned<AcquisitionTaskPlan> plannedAcquisitionTaskPlan
    ) : this(
        id,
        processExecutionId,
        stepExecutionId,
        new PlannedV2<AcquisitionTaskPlan>(plannedAcquisitionTaskPlan.WorkItem, plannedAcquisitionTaskPlan.Name, plannedAcquisitionTaskPlan.CorrelationId)
    )
    {
    }
}
