using System.Collections.Generic;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Variables;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.ExecutionUpdated;

/// <summary>
/// What one save of an execution plan needs: the execution and its project, the ids of the
/// packages and Git resources it acquired, the task log places of its steps, its variables and,
/// while it still runs, the state of its plan.
/// </summary>
public record ExecutionPlanPersistenceDetailsDto(
    ModellingExecutionId ExecutionId,
    ExecutionType ExecutionType,
    ProjectId ProjectId,
    HashSet<string> UniqueAcquiredPackageIds,
    HashSet<string> UniqueAcquiredGitResourceIds,
    ExecutionPlanLogContextDto? ExecutionPlanLogContext,
    VariableCollection VariableCollection,
    DeploymentStateDto? DeploymentStateDto);
