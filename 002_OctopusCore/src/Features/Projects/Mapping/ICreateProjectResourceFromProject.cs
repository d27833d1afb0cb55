/*
 * Declares async mapping from projects to ProjectResource objects, one at a time or in bulk.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Certificates;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects.Mapping;

public interface ICreateProjectResourceFromProject
{
    Task<ProjectResource> Create(Project source, CancellationToken cancellationToken);
    /// <summary>
    /// Takes a read-only collection and returns an array of resources.
    /// </summary>
    Task<ProjectResource[]> CreateMany(IReadOnlyCollection<Project> source, CancellationToken cancellationToken);
}
