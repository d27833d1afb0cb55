/*
 * Asynchronously turns a ReferenceCollection of action ids, within one project, into a list of
 * name strings.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

#nullable enable
namespace Octopus.Core.Features.DeploymentProcesses
{
    public interface ICanonicalActionNameMapper
    {
        /// <summary>
        /// Returns a mutable List&lt;string&gt;, not a read-only view.
        /// </summary>
        Task<List<string>> GetNamesFromIds(ProjectId projectId, ReferenceCollection actionIds, CancellationToken cancellationToken);
    }
}
