/*
 * Gathers pull request details that a triggering Argo CD action recorded as output variables. For
 * each application in the custom properties, it finds the gateway by id, which throws if none
 * matches. It then reads four outputs per source index. A source yields an
 * InterruptionPullRequestDto only when the title, number, PR URL and repository URL are all
 * present.
 */
using Octopus.Core.Features.Kubernetes.ArgoCD.Executions;
using Octopus.Core.MessageContracts.ServiceBus;
using Octopus.Variables.Special;
using Octostache;

namespace CalvaDor.ExecutionsV2.Model.Executions.ArgoCD;

public static class InterruptionPullRequestDtoBuilder
{
    public static IReadOnlyList<InterruptionPullRequestDto> FromArgoCDActions(ArgoCDActionCustomProperties customProperties, string triggeringActionName, VariableDictionary variables)
    {
        return customProperties.Applications
            .Select(a => (a, gateway: customProperties.Gateways.First(g => g.Id == a.ArgoCDGatewayId.Value)))
            .SelectMany(x => GetPullRequestDtos(x.a, x.gateway, triggeringActionName, variables))
            .ToList();
    }

    private static List<InterruptionPullRequestDto> GetPullRequestDtos(
        ArgoCDApplication application,
        ArgoCDGateway gateway,
        string triggeringActionName,
        VariableDictionary variables)
    {
        var pullRequests = new List<InterruptionPullRequestDto>();

        for (var index = 0; index < application.SourceCount; index++)
        {
            // The variable named branch actually holds the PullRequest.Title output.
            var branchVariableName = GetIndexedOutputVariableName(triggeringActionName, gateway.Name, application.Name, index, "PullRequest.Title");
            var prNumVariableName = GetIndexedOutputVariableName(triggeringActionName, gateway.Name, application.Name, index, "PullRequest.Number");
            var prUrlVariableName = GetIndexedOutputVariableName(triggeringActionName, gateway.Name, application.Name, index, "PullRequest.Url");
            var repositoryUrlVariableName = GetIndexedOutputVariableName(triggeringActionName, gateway.Name, application.Name, index, "RepositoryUrl");

            var branch = variables.Get(branchVariableName);
            // TryParse fails on a missing or non-numeric value, leaving prNum null, which drops
            // the source. For example, "42" becomes 42, but "abc" becomes null.
            long? prNum = long.TryParse(variables.Get(prNumVariableName), out var n) ? n : null;
            var prUrl = variables.Get(prUrlVariableName);
            var repoUrl = variables.Get(repositoryUrlVariableName);

            // A source needs all four values; a partial set, such as a URL without a number, is
            // skipped silently.
            if (branch != null && prNum != null && prUrl != null && repoUrl != null)
            {
                // new Uri throws UriFormatException if either URL string is not a valid absolute
                // URI.
                pullRequests.Add(new InterruptionPullRequestDto(new Uri(repoUrl), new Uri(prUrl), branch, prNum.Value));
            }
        }

        return pullRequests;
    }

    private static string GetIndexedOutputVariableName(string triggeringActionName, string gatewayName, string appName, int index, string variableName)
    {
        // For gateway "gw", app "web", index 0 and "RepositoryUrl", this builds the output
        // variable ArgoCD.Gateway[gw].Application[web].Source[0].RepositoryUrl for the triggering
        // action.
        return SpecialVariables.GetIndexedActionOutputVariable(triggeringActionName, $"ArgoCD.Gateway[{gatewayName}].Application[{appName}].Source[{index}].{variableName}");
    }
}
