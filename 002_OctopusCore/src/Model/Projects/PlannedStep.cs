/*
 * A planned step groups its planned actions with step settings and a log context that carries the
 * correlation id for the task log. New steps are built from a correlation id, while
 * deserialization supplies a whole stored log context through the protected constructor.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Diagnostics;

namespace Octopus.Core.Model.Projects
{
    public class PlannedStep
    {
        /// <summary>
        /// Starts empty so actions can be added without a null check.
        /// </summary>
        public List<PlannedAction> Actions { get; set; } = new List<PlannedAction>();

        /// <summary>
        /// Used by Json.NET to restore the saved log context as it was.
        /// </summary>
        [JsonConstructor]
        protected PlannedStep(PlannedStepLogContext logContext)
        {
            LogContext = logContext;
        }

        /// <summary>
        /// Wraps the correlation id in a fresh log context; LogContext cannot be replaced after
        /// construction.
        /// </summary>
        public PlannedStep(CorrelationId taskLogCorrelationId)
        {
            LogContext = new PlannedStepLogContext(taskLogCorrelationId);
        }

        
        
        public string StepId { get; set; }
        public string Slug { get; set; }
        public string Name { get; set; }
        public bool UseGuidance { get; set; }
        public DeploymentStepCondition Condition { get; set; }
        public DeploymentStepStartTrigger StartTrigger { get; set; }
        public bool Failed { get; set; }
        public PlannedStepLogContext LogContext { get; private set; }
        public bool HasTargetRoles { get; set; }
        public bool EnsurePackageAcquisition { get; set; }
        public bool CanRunInParallelWithPackageAcquisition { get; set; }
    }
    
    public class PlannedStepLogContext
    {
        [JsonConstructor]
        public PlannedStepLogContext(CorrelationId correlationId)
        {
            CorrelationId = correlationId;
        }

        /// <summary>
        /// Settable, unlike the step's LogContext, so the id can be changed on an existing context.
        /// </summary>
        public CorrelationId CorrelationId { get; set; }
    }
}
