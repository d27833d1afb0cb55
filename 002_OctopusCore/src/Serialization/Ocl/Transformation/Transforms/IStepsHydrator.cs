/*
 * Paired hydrate and dehydrate operations over an IHaveSteps model, given an entity's tiny-type
 * id. Neither returns a new model.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.TinyTypes;

namespace Octopus.Core.Serialization.Ocl.Transformation.Transforms;

public interface IStepsHydrator
{
    Task HydrateSteps(IHaveSteps steps, TinyType<string> entityId, CancellationToken cancellationToken);
    Task DehydrateSteps(IHaveSteps steps, TinyType<string> entityId, CancellationToken cancellationToken);
}
