/*
 * Checks that a Git remote can be used by listing its branches. An empty branch list fails as an
 * uninitialised repository, and a missing default branch also fails. Any exception thrown during
 * the check becomes a failed result instead of propagating, so callers get a ConnectionTestResult
 * back and do not need a try block.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Model.Projects;
using Octopus.Git;

namespace Octopus.Core.Git
{
    public class GitConnectionTester : IGitConnectionTester
    {
        private readonly IRemoteGitRepository gitRepository;

        public GitConnectionTester(IRemoteGitRepository gitRepository)
        {
            this.gitRepository = gitRepository;
        }
        
        public async Task<ConnectionTestResult> TestConnection(GitPersistenceSettings settings, CancellationToken cancellationToken)
        {
            try
            {
                var branches = await gitRepository.GetBranches(settings, cancellationToken);
                if (!branches.Any())
                {
                    return new FailedConnectionTestResult("Repository does not appear to be initialized.");
                }

                // Each branch's ToString form is compared with the canonical name of the default
                // branch, so a match needs both to use the same format.
                var branchExists = branches.Any(r => r.ToString().Equals(settings.DefaultBranch.ToCanonicalName()));

                if (!branchExists)
                {
                    return new FailedConnectionTestResult($"Branch '{settings.DefaultBranch}' does not exist on the repository.");
                }

                return new SuccessfulConnectionTestResult();
            }
            catch (Exception x)
            {
                return new FailedConnectionTestResult($"We were unable to connect to your remote repository ({x.Message}).{Environment.NewLine}Please check the URL, default branch name and authentication details.");
            }
        }
    }
}
