/*
 * Runs three channel checks in a fixed order: selected package versions, then the release's Git
 * reference, then the selected Git resources. Asking to ignore rules on a project that does not
 * allow it fails before any check runs. When ignoring is requested and allowed, a DomainException
 * from a check is logged at information level and the next check still runs. Any other exception,
 * and every exception when not ignoring, propagates and stops the later checks.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Serilog;

namespace Octopus.Core.Features.Projects.Releases
{
    public class ValidateChannelRules
    {
        private readonly ISelectedPackagesPassChannelRules selectedPackagesPassChannelRules;
        private readonly IGitReferenceMustPassChannelRules gitReferenceMustPassChannelRules;
        private readonly ISelectedGitResourcesMustPassChannelRules selectedGitResourcesMustPassChannelRules;
        private readonly ILogger logger;

        public ValidateChannelRules(ISelectedPackagesPassChannelRules selectedPackagesPassChannelRules, IGitReferenceMustPassChannelRules gitReferenceMustPassChannelRules, ISelectedGitResourcesMustPassChannelRules selectedGitResourcesMustPassChannelRules, ILogger logger)
        {
            this.selectedPackagesPassChannelRules = selectedPackagesPassChannelRules;
            this.gitReferenceMustPassChannelRules = gitReferenceMustPassChannelRules;
            this.selectedGitResourcesMustPassChannelRules = selectedGitResourcesMustPassChannelRules;
            this.logger = logger;
        }

        public async Task Validate(bool ignoreChannelRules, Project project, Release release, Channel channel, 
            DeploymentProcess deploymentProcess, CancellationToken cancellationToken)
        {
            // This guard runs before any check, so a forbidden ignore request fails even when the
            // release would pass every rule.
            if (ignoreChannelRules && !project.AllowIgnoreChannelRules)
                throw new DomainException("Ignoring channel rules is not allowed for this project.");

            try
            {
                selectedPackagesPassChannelRules.Check(project, release, channel, deploymentProcess);
            }
            catch (Exception e)
            {
                // Only DomainException is downgraded. For example, the plain Exception thrown for
                // an unknown package reference still propagates when rules are ignored.
                if (ignoreChannelRules && e is DomainException)
                    logger.Information("Package version rules have been ignored: {ErrorMessage}", e.Message);
                else
                    throw;
            }

            try
            {
                // Awaiting inside the try ensures an asynchronous failure of the Git reference
                // check is caught and handled like the synchronous checks.
                await gitReferenceMustPassChannelRules.Check(project, release, channel, cancellationToken);
            }
            catch (Exception e)
            {
                if (ignoreChannelRules && e is DomainException)
                    logger.Information("Git reference rules have been ignored: {ErrorMessage}", e.Message);
                else
                    throw;
            }

            try
            {
                selectedGitResourcesMustPassChannelRules.Check(release, channel, deploymentProcess, cancellationToken);
            }
            catch (Exception e)
            {
                if (ignoreChannelRules && e is DomainException)
                    logger.Information("Git resource rules have been ignored: {ErrorMessage}", e.Message);
                else
                    throw;
            }
        }
    }
}
