/*
 * Publishes the outcome of an Argo CD image update as step output variables.
 * WriteImageUpdateOutput flattens each collection into one string and pairs five values with their
 * special output variable names. It then hands the list to the injected command, along with the
 * tag tester factory and task log it was built with. A failure reported by that store call is
 * rethrown, so the caller sees it as an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.ArgoCD
{
    public class ArgoCDImageUpdateOutputWriter
    {
        private readonly ActionCommand command;
        private readonly BaseTagTesterFactory tagTesterFactory;
        private readonly ITaskLog taskLog;

        public ArgoCDImageUpdateOutputWriter(ActionCommand command, BaseTagTesterFactory tagTesterFactory, ITaskLog taskLog)
        {
            this.command = command;
            this.tagTesterFactory = tagTesterFactory;
            this.taskLog = taskLog;
        }

        /// <summary>
        /// Total and updated applications go into separate variables, MatchingApplications and
        /// UpdatedApplications. The image count is written as its decimal string, and every
        /// variable is stored with the flag set to false.
        /// </summary>
        public void WriteImageUpdateOutput(IEnumerable<ArgoCDGatewayId> gateways,
            IEnumerable<Uri> gitRepos,
            IEnumerable<string> totalApplications,
            IEnumerable<string> updatedApplications,
            int imagesUpdatedCount)
        {
            var gatewaysStr = ToCommaSeparatedString(gateways.Select(g => g.Value));
            var gitReposStr = ToCommaSeparatedString(gitRepos.Select(u => u.ToString()));
            var totalApplicationsStr = ToCommaSeparatedString(totalApplications);
            var updatedApplicationsStr = ToCommaSeparatedString(updatedApplications);

            var outputVars =  new List<OutputVariable>
            {
                new(SpecialVariables.Action.ArgoCD.Output.GatewayIds, gatewaysStr, false),
                new(SpecialVariables.Action.ArgoCD.Output.GitUris, gitReposStr, false),
                new(SpecialVariables.Action.ArgoCD.Output.UpdatedApplications, updatedApplicationsStr, false),
                new(SpecialVariables.Action.ArgoCD.Output.MatchingApplications, totalApplicationsStr, false),
                new(SpecialVariables.Action.ArgoCD.Output.UpdatedImages, imagesUpdatedCount.ToString(), false)
            };

            // StoreOutputVariables returns an exception rather than throwing it, so a non-null
            // result is thrown here to stop the step when storing fails.
            var ex = command.StoreOutputVariables(outputVars, tagTesterFactory, taskLog);
            if (ex != null)
                throw ex;
        }

        /// <summary>
        /// Joins with a comma and a space, so gateways "g1" and "g2" become "g1, g2"; an empty
        /// sequence gives an empty string.
        /// </summary>
        static string ToCommaSeparatedString(IEnumerable<string> items) => string.Join(", ", items);
    }
}
