/*
 * Groups the three outcomes of an actions update: manual-merge results, per-deployment-action
 * results and validation failures, each settable by whoever builds it.
 */
using System.Collections.Generic;
using FluentValidation.Results;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.ActionTemplates
{
    public class ActionTemplateActionsUpdateResult
    {
        public ActionUpdateResultResource[] ManualMergeResults { get; set; }
        public DeploymentActionUpdateResult[] Results { get; set; }
        public IEnumerable<ValidationFailure> ValidationFailures { get; set; }
    }
}
