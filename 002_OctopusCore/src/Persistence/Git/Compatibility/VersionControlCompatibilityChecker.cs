/*
 * Creates one GetProjectGitCompatibilityResponse per call and passes it to each registered rule in
 * turn, so every rule adds its errors to the same shared response. The response is returned once
 * all rules have run; with no rules registered, it comes back as newly created.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Persistence.Git.Compatibility
{
    public class VersionControlCompatibilityChecker : IVersionControlCompatibilityChecker
    {
        private readonly IEnumerable<IProjectVersionControlCompatibilityRule> projectCompatibilityRules;

        public VersionControlCompatibilityChecker(IEnumerable<IProjectVersionControlCompatibilityRule> projectCompatibilityRules)
        {
            this.projectCompatibilityRules = projectCompatibilityRules;
        }

        public async Task<GetProjectGitCompatibilityResponse> GetProjectCompatibilityResponse(Project project, CancellationToken cancellationToken)
        {
            var compatibilityResponse = new GetProjectGitCompatibilityResponse();

            // Each rule is awaited before the next starts, so rules never write to the shared
            // response at the same time.
            foreach (var compatibilityRule in projectCompatibilityRules)
            {
                await compatibilityRule.CheckCompatibility(project, compatibilityResponse, cancellationToken);
            }

            return compatibilityResponse;
        }
    }
}
