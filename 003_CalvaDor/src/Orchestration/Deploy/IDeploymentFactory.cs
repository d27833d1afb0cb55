/*
 * Creates a deployment within a transaction for a user and queue time with optional expiry. The
 * lifecycle, summary services and prompted-variable lookup are passed per call rather than held.
 */
using System;
using Nevermore;
using CalvaDor.Communications.Lifecycles;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;

namespace CalvaDor.Orchestration.Deploy
{
    public interface IDeploymentFactory
    {
        Deployment CreateDeployment(IRelationalTransaction transaction, Deployment deployment, User user, DateTimeOffset queueTime,
            DateTimeOffset? queueTimeExpiry, ILifecycleProgressionEvaluator lifecycleProgressionEvaluator, ILifecycleService lifecycleService,
            IDeploymentSummaryService deploymentSummaryService, Func<string, string> promptedVariableProvider);
    }
}
