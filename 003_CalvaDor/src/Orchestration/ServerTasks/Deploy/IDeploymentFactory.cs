/*
 * Creates a deployment through a query executor for a given user and queue time, with an optional
 * queue expiry. The caller passes in the lifecycle progression evaluator, the lifecycle service
 * and the summary service. The caller also supplies extra variables and a callback that returns a
 * prompted variable value from two string arguments.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;

namespace CalvaDor.Orchestration.ServerTasks.Deploy
{
    public interface IDeploymentFactory
    {
        Deployment CreateDeployment(IOctopusQueryExecutor transaction, Deployment deployment, User user, DateTimeOffset queueTime, DateTimeOffset? queueTimeExpiry,
            ILifecycleProgressionEvaluator lifecycleProgressionEvaluator, ILifecycleService lifecycleService, IDeploymentSummaryService deploymentSummaryService,
            IDictionary<string, string> additionalVariables, Func<string, string, string> promptedVariableProvider);
    }
}
