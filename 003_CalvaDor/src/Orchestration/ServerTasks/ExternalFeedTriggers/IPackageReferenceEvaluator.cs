/*
 * Evaluates the variables in action package references for a project trigger, given the project,
 * channel and deployment process, and returns the evaluated references asynchronously; the
 * interface has no access modifier, so it is internal.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.ExternalFeedTriggers
{
    interface IPackageReferenceEvaluator
    {
        Task<IEnumerable<ActionEvaluatedPackageReference>> EvaluatePackageReferenceVariables(
            IReadOnlyCollection<ActionPackageReference> unevaluatedPackageReferences, ProjectTrigger trigger, Project project, Channel channel, DeploymentProcess deploymentProcess, ILog log, CancellationToken cancellationToken);
    }
}
