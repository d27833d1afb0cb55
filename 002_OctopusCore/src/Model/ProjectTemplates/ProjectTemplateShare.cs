using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using Octopus.Core.Persistence;
using Octopus.Core.Validation;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.ProjectTemplates
{
    /// <summary>
    /// Represents which project templates are shared to spaces.
    /// Note: this record is preserved across migrations in sql clone backups so migrations will need to account for that.
    /// </summary>
    [Table("ProjectTemplateShare", Schema = "PlatformHub")]
    [UniqueConstraint("ProjectTemplateShareUniquePerProjectTemplateSlug", "A project template with this slug has a sharing record.", "ProjectTemplateSlug")]
    [CanBeInSystemPartition]
    public class ProjectTemplateShare : Aggregate, IId<ProjectTemplateShareId>, ICanBePersisted, IAmExcludedFromAuditFilterDocumentTypes
    {
        /// <summary>
        /// Slugs are file names; this length is checked on construction only.
        /// </summary>
        const int SlugMaxLength = 255;

        /// <summary>
        /// Private set so changes go through ShareToAllSpaces and ShareToSpaces, which keep it in
        /// step with SharedToAllSpaces.
        /// </summary>
        readonly HashSet<ProjectTemplateShareSpace> spaces = new();

        public ProjectTemplateShare(ProjectTemplateShareId id, string projectTemplateSlug, bool sharedToAllSpaces)
        {
            Id = id;
            ProjectTemplateSlug = projectTemplateSlug;
            SharedToAllSpaces = sharedToAllSpaces;
            ValidateSlug();
        }

        public ProjectTemplateShareId Id { get; private set; }

        /// <summary>
        /// The file name is used as the slug for project templates located in git repositories.
        /// If we later support other project templates, such as system templates, we will need to consider how this will be used.
        /// </summary>
        public string ProjectTemplateSlug { get; private set; }

        public bool SharedToAllSpaces { get; private set; }

        public IReadOnlySet<ProjectTemplateShareSpace> Spaces => spaces;

        /// <summary>
        /// Sharing to all spaces clears individual shares, so the two states never overlap.
        /// </summary>
        public void ShareToAllSpaces()
        {
            SharedToAllSpaces = true;
            spaces.Clear();
        }

        public bool IsSharedToSpace(SpaceId spaceId)
        {
            // When shared to all spaces, any space id gives true, with no lookup in Spaces.
            return SharedToAllSpaces || Spaces.Any(pts => pts.SpaceId == spaceId);
        }

        /// <summary>
        /// Replaces the individual share list with exactly spaceIds and turns off all-space
        /// sharing; returns what was added and removed.
        /// </summary>
        public ShareToSpacesChanges ShareToSpaces(List<SpaceId> spaceIds)
        {
            SharedToAllSpaces = false;
            var spacesRemove = new List<SpaceId>();
            var spacesSharedTo = new List<SpaceId>();

            foreach (var space in Spaces)
            {
                // Removals are gathered first, because the set cannot be changed while it is being
                // enumerated.
                if (!spaceIds.Contains(space.SpaceId))
                {
                    spacesRemove.Add(space.SpaceId);
                }
            }

            spaces.RemoveWhere(s => spacesRemove.Contains(s.SpaceId));

            foreach (var spaceId in spaceIds)
            {
                // Ids already shared, and repeats within spaceIds, are not added twice or reported
                // as newly shared.
                if (!Spaces.Any(pts => pts.SpaceId == spaceId))
                {
                    var projectTemplateShareSpace = new ProjectTemplateShareSpace(spaceId);
                    spaces.Add(projectTemplateShareSpace);
                    spacesSharedTo.Add(spaceId);
                }
            }

            // Coming from all-space sharing, spaces is already empty, so every id is reported as
            // newly shared and none as removed.
            return new ShareToSpacesChanges(spacesSharedTo.ToArray(), spacesRemove.ToArray());
        }

        void ValidateSlug()
        {
            Ensure.LengthIsNotGreaterThan(ProjectTemplateSlug, SlugMaxLength, "Project template filename");
        }
    }
}
