/*
 * A named process element that can give itself a slug unique among the other elements.
 */
using System.Collections.Generic;
using Octopus.Data.Model;

namespace Octopus.Core.Model.Projects;
public interface IProcessElement : ICanChangeSlug, IHaveSlug, INamed
{
    string Id { get; }

    void AllocateUniqueSlugsIfMissing(IReadOnlyList<IProcessElement> otherElementsInProcess);
}
