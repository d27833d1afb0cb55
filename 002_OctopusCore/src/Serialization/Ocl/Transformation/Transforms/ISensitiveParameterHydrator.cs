/*
 * Paired hydrate and dehydrate operations over a ProcessTemplate's parameters. Both return only a
 * Task and produce no new template.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Model.ProcessTemplates;

namespace Octopus.Core.Serialization.Ocl.Transformation.Transforms;

public interface ISensitiveParameterHydrator
{
    Task HydrateParameters(ProcessTemplate processTemplate, CancellationToken cancellationToken);
    Task DehydrateParameters(ProcessTemplate processTemplate, CancellationToken cancellationToken);
}
