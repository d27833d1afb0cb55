using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.FeatureToggles;

namespace Octopus.Core.Features.FeatureToggles;

public static class FeatureToggleExtensionMethods
{
    /// <summary>
    /// Throws EntityNotFoundException when no feature toggle was found.
    /// </summary>
    public static void MustExist([NotNull] this FeatureToggle? featureToggle)
    {
        if (featureToggle is null)
            throw new EntityNotFoundException().WithEntityType<FeatureToggle>();
    }
}
