/*
 * Resolves package references for a runbook snapshot the same way as the release resolver. The
 * differences are that variables come from LoadForRunbook for the given runbook, and no channel
 * scope is set. The runbook is passed only to the loader and is not kept as a field.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Projects.Releases;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Authentication.HostServices;
using Octopus.Variables;

namespace Octopus.Core.Features.Packages
{
    public class RunbookSnapshotPackageReferenceResolver : PackageReferenceResolver
    {
        readonly TagTesterFactory tagTesterFactory;

        public RunbookSnapshotPackageReferenceResolver(
            IReleaseAndRunbookSnapshotCreationVariableLoader releaseAndRunbookSnapshotCreationVariableLoader,
            IOctopusPrincipal octopusPrincipal,
            ProjectReference projectReference,
            Runbook runbook,
            IProcess process,
            TagTesterFactory tagTesterFactory,
            IOctopusQueryExecutor queryExecutor,
            ISnapshot? snapshot = null) : base(projectReference.Project, 
            cancellationToken => releaseAndRunbookSnapshotCreationVariableLoader.LoadForRunbook(projectReference, runbook, process, octopusPrincipal, queryExecutor, snapshot, cancellationToken))
        {
            this.tagTesterFactory = tagTesterFactory;
        }

        public override async Task<string> EvaluateVariableWithScopingApplied(DeploymentAction deploymentAction, string value, CancellationToken cancellationToken)
        {
            // Text without "#{" skips loading variables and comes back unchanged, so plain package
            // ids cost nothing.
            if (!value.Contains("#{")) return value;

            // The scope holds the project, the step given by the action id, and both Includes
            // flags set to "True".
            var scope = new ScopeSpecificationBuilder()
                .Set(ScopeField.Project, new ScopeValue(this.project.Id))
                .Set(ScopeField.Step, new ScopeValue(deploymentAction.Id))
                .Set(ScopeField.IncludesDeploymentStepVariables, new ScopeValue(true.ToString()))
                .Set(ScopeField.IncludesPackageReferenceVariables, new ScopeValue(true.ToString()))
                .SetUser();
            // The loaded variables are turned into a dictionary for this scope, using tag matching
            // from the factory, and the value is evaluated against it.
            return (await variables.Value(cancellationToken)).ToDictionary(new ScopeScenario(scope), tagTesterFactory).Evaluate(value);
        }
    }
}
