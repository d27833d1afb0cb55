/*
 * Base for resolving a deployment action's package reference, both its package id and its feed,
 * through variable substitution. Subclasses supply the variable-loading delegate and implement
 * EvaluateVariableWithScopingApplied, and both Resolve methods pass their raw text to it. The
 * collection is wrapped in AsyncLazy, so the constructor only stores the delegate and loads
 * nothing itself.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Core.Tasks;
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.MessageContracts.Features.Feeds;
using Octopus.Variables;

namespace Octopus.Core.Features.Packages
{
    public abstract class PackageReferenceResolver
    {
        protected readonly Project project;
        protected readonly AsyncLazy<VariableCollection> variables;

        /// <summary>
        /// The implementations shown return text without "#{" unchanged and otherwise evaluate it
        /// in the scope of the given action.
        /// </summary>
        public abstract Task<string> EvaluateVariableWithScopingApplied(DeploymentAction deploymentAction, string value, CancellationToken cancellationToken);

        protected PackageReferenceResolver(Project project, 
            System.Func<CancellationToken,Task< VariableCollection>> getVariableCollection)
            
        {
            this.project = project;
            variables = new AsyncLazy<VariableCollection>(getVariableCollection);
        }

        public async Task<string> ResolvePackageId(DeploymentAction deploymentAction, PackageReference packageReference, CancellationToken cancellationToken)
        {
            return await EvaluateVariableWithScopingApplied(deploymentAction, packageReference.PackageId, cancellationToken);
        }

        public async Task<FeedIdOrName> ResolveFeedId(DeploymentAction deploymentAction, PackageReference packageReference, CancellationToken cancellationToken)
        {
            // The evaluated feed text is then converted to FeedIdOrName.
            return (await EvaluateVariableWithScopingApplied(deploymentAction, packageReference.FeedIdOrName?.Value, cancellationToken)).ToFeedIdOrName();
        }
    }
}
