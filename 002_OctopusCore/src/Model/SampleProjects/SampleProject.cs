/*
 * Aggregate for a sample project that records its id, its name, an optional space and an optional
 * linked project. ChangeSpaceId can move it to another space later. The EF Core configuration
 * below marks DataVersion as a row version, which is used for concurrency checks.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Newtonsoft.Json;
using Octopus.Core.Features.SampleProjects.MessageContracts;
using Octopus.Core.Model.Projects;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.SampleProjects
{
    public class SampleProject : Aggregate, ICanChangeSpace, IMayHaveSpace, IHaveProject, IDocument<SampleProjectId>, INamed
    {
        public SampleProjectId Id { get; private set; }
        public SpaceId? SpaceId { get; private set; }
        public string Name { get; private set; }

        /// <summary>
        /// Unlike the other members, this has a public setter, so the linked project can be changed
        /// from outside.
        /// </summary>
        public ProjectId? ProjectId { get; set; }

        /// <summary>
        /// Derived from ProjectId on every read and excluded from JSON.
        /// </summary>
        [JsonIgnore]
        public ProjectPath ProjectPath => ProjectId.ToProjectPath();

        /// <remarks>For ORM and serialization only, actual constructor is below.</remarks>
        [JsonConstructor]
        protected SampleProject()
        {
            SpaceId = default!;
            Name = default!;
            ProjectId = default!;
            Id = default!;
        }

        public SampleProject(SampleProjectId id,
            string name,
            ProjectId? projectId,
            SpaceId? spaceId)
        {
            // Only the id is checked for null; the name, project and space are stored as given.
            Id = id ?? throw new ArgumentNullException(nameof(id));
            SpaceId = spaceId;
            Name = name;
            ProjectId = projectId;
        }

        public void ChangeSpaceId(SpaceId? spaceId)
        {
            SpaceId = spaceId;
        }
    }

    public class SampleProjectEntityTypeConfiguration : IEntityTypeConfiguration<SampleProject>
    {
        public void Configure(EntityTypeBuilder<SampleProject> builder)
        {
            builder.Property(s => s.DataVersion).IsRowVersion();
        }
    }
}
