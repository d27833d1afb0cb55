/*
 * Copies a core Release's id, notes, version and assembly time one-to-one into a ReleaseModel,
 * without querying anything.
 */
using Octopus.Core.Model;

namespace Octopus.Portal.Models.Releases
{
    public class ReleaseModelBuilder
    {
        public ReleaseModel CreateFrom(Release release)
        {
            return new ReleaseModel
            {
                Id = release.Id,
                ReleaseNotes = release.ReleaseNotes,
                Version = release.Version,
                Assembled = release.Assembled
            };
        }
    }
}
