/*
 * Resolves package references while a release is created, evaluating variable expressions in the
 * scope of the project, the step and, when one is given, the channel. Variables come from
 * LoadForProject with the project, channel, process, principal, query executor and optional
 * snapshot. They are requested only when an expression actually needs evaluating.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Projects.Releases;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Authentication.HostServices;
using Octopus.Variables;

namespace Octopus.Core.Features.Packages
{
    public class ReleasePackageReferenceResolver : PackageReferenceResolver
    {
        readonly Channel channel;
        readonly TagTesterFactory tagTesterFactory;

        public ReleasePackageReferenceResolver(
            IReleaseAndRunbookSnapshotCreationVariableLoader releaseAndRunbookSnapshotCreationVariableLoader,
            IOctopusPrincipal octopusPrincipal,
            ProjectReference projectReference,
            Channel channel,
            IProcess process,
            TagTesterFactory tagTesterFactory,
            IOctopusQueryExecutor queryExecutor,
            ISnapshot? snapshot = null) : base(projectReference.Project, 
            cancellationToken => releaseAndRunbookSnapshotCreationVariableLoader.LoadForProject(projectReference, channel, process, octopusPrincipal, queryExecutor, snapshot, cancellationToken))
        {
            this.channel = channel;
            this.tagTesterFactory = tagTesterFactory;
        }

        public override async Task<string> EvaluateVariableWithScopingApplied(DeploymentAction deploymentAction, string value, CancellationToken cancellationToken)
        {
            // Text without "#{" holds no variable expression, so it returns as is and the
            // collection is never loaded. For example, "MyApp.Web" returns at once, while
            // "#{PackageId}" is evaluated.
            if (!value.Contains("#{")) return value;

            // The two Includes flags are set to true.ToString(), which is "True", and the step
            // scope is the action's id.
            var scope = new ScopeSpecificationBuilder()
                .Set(ScopeField.Project, new ScopeValue(this.project.Id))
                .Set(ScopeField.Step, new ScopeValue(deploymentAction.Id))
                .Set(ScopeField.IncludesDeploymentStepVariables, new ScopeValue(true.ToString()))
                .Set(ScopeField.IncludesPackageReferenceVariables, new ScopeValue(true.ToString()))
                .SetUser();

            // With no channel, the channel scope is left unset.
            if (channel != null)
            {
                scope = scope.Set(ScopeField.Channel, new ScopeValue(channel.Id));
            }

            // The collection is turned into a dictionary for this scope, using tag matching from
            // the tag tester factory, and the value is evaluated against it.
            return (await variables.Value(cancellationToken)).ToDictionary(new ScopeScenario(scope), tagTesterFactory).Evaluate(value);
        }
    }
}
