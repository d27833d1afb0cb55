/*
 * Exposes the project an item belongs to, by id and by path.
 */
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Model.Projects;

public interface IHaveProject
{
    ProjectId ProjectId { get; }
    ProjectPath ProjectPath { get; }
}
