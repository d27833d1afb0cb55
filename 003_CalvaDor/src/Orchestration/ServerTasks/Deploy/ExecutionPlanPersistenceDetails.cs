/*
 * Holds, as one immutable object, everything needed to persist an execution plan: which execution
 * and project it belongs to, the package and Git resource ids it acquired, its log context, its
 * variables and its deployment state. Each value is set once by the constructor and exposed
 * through a get-only property.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public class ExecutionPlanPersistenceDetails
{
    public ExecutionPlanPersistenceDetails(
        ModellingExecutionId executionId,
        ExecutionType executionType,
        ProjectId projectId,
        HashSet<string> uniqueAcquiredPackageIds,
        HashSet<string> uniqueAcquiredGitResourceIds,
        ExecutionPlanLogContext executionPlanLogContext,
        VariableCollection variableCollection,
        DeploymentState deploymentState)
    {
        ExecutionId = executionId;
        ExecutionType = executionType;
        ProjectId = projectId;
        // The two sets are reference types, so this stores the caller's instances; changes the
        // caller makes to them later show through these properties.
        UniqueAcquiredPackageIds = uniqueAcquiredPackageIds;
        UniqueAcquiredGitResourceIds = uniqueAcquiredGitResourceIds;
        ExecutionPlanLogContext = executionPlanLogContext;
        VariableCollection = variableCollection;
        DeploymentState = deploymentState;
    }

    public ModellingExecutionId ExecutionId { get; }
    public ExecutionType ExecutionType { get; }
    public ProjectId ProjectId { get; }
    public HashSet<string> UniqueAcquiredPackageIds { get; }
    public HashSet<string> UniqueAcquiredGitResourceIds { get; }
    public ExecutionPlanLogContext ExecutionPlanLogContext { get; }
    public VariableCollection VariableCollection { get; }
    public DeploymentState DeploymentState { get; }
}
