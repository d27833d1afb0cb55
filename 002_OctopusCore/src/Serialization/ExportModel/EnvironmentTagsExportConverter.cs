/*
 * Exports an environment tag set as a reference collection of tag ids, and rebuilds tags from
 * those ids.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.EnvironmentTags;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Serialization.ExportModel;

public class EnvironmentTagsExportConverter : IExportablePropertyConverter<IReadOnlySet<EnvironmentTag>, ReferenceCollection>
{
    public static ReferenceCollection Export(IReadOnlySet<EnvironmentTag> tags)
          => new(tags.Select(t => t.TagId).ToArray());

    /// <summary>
    /// Only ids survive a round trip. Every imported tag gets string.Empty as its first constructor
    /// argument.
    /// </summary>
    public static IReadOnlySet<EnvironmentTag> Import(ReferenceCollection tagIds)
          => new HashSet<EnvironmentTag>(tagIds.Select(tagId => new EnvironmentTag(string.Empty, tagId)));
}
