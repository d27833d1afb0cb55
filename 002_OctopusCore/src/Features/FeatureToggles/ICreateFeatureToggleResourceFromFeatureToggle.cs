/*
 * Maps FeatureToggle models to FeatureToggleResource objects. Create handles one toggle and
 * CreateMany handles a read-only collection, returning an array.
 */
using System.Collections.Generic;
using Octopus.Core.Model.FeatureToggles;
using CalvaDor.MessageContracts.Features.FeatureToggles;

namespace Octopus.Core.Features.FeatureToggles
{
    public interface ICreateFeatureToggleResourceFromFeatureToggle
    {
        FeatureToggleResource Create(FeatureToggle toggle);
        FeatureToggleResource[] CreateMany(IReadOnlyCollection<FeatureToggle> sources);
    }
}
