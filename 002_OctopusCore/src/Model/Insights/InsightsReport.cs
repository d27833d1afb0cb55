/*
 * Models an Insights report within a space: the project groups, projects, channels, tenants and
 * tenant tags it covers, plus its environment groups, time zone and logo. Scalar values and
 * reference collections are plain properties. EnvironmentGroups and the built-in icon's id and
 * colour live instead in a nested JsonColumn object that is persisted as one converted column. The
 * three logo methods keep the uploaded-logo fields and the built-in-icon fields mutually
 * exclusive, and JsonColumn supplies deep cloning and value equality over its contents.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using NodaTime;
using Octopus.Core.Features.Insights.Reports.MessageContracts;
using Octopus.Core.Model.Icons;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence.Auditing;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Insights
{
    [UniqueConstraint("InsightsReportUniqueNamePerSpace", "A Insights Report with this name already exists. Please choose a different name.", nameof(Name), nameof(SpaceId))]
    public partial class InsightsReport : Aggregate, ICanChangeSpace, IMayHaveSpace, IHaveIconLogo, IId<InsightsReportId>, IDocument
    {
        /// <summary>
        /// Holds the values persisted as JSON. It is initialised so its properties can be read on a
        /// newly built report before any are set.
        /// </summary>
        protected JsonColumn Json { get; set; } = new();

        /// <summary>
        /// Turns a null description into an empty string and delegates the other values. It then
        /// sets EnvironmentGroups, which the protected constructor leaves at the JsonColumn default
        /// of an empty list.
        /// </summary>
        public InsightsReport(InsightsReportId id,
            SpaceId spaceId,
            string name,
            string description,
            ReferenceCollection<ProjectGroupId> projectGroupIds,
            ReferenceCollection<ProjectId> projectIds,
            ReferenceCollection<ChannelId> channelIds,
            InsightsReportTenantMode tenantMode,
            ReferenceCollection<TenantId> tenantIds,
            ReferenceCollection<TagCanonicalId> tenantTagIds,
            List<InsightsEnvironmentGroup> environmentGroups,
            DateTimeZone timezone) :
            this(id, spaceId, name, description ?? string.Empty, projectGroupIds, projectIds, channelIds, tenantMode, tenantIds, tenantTagIds, timezone)
        {
            EnvironmentGroups = environmentGroups;
        }

        /// <summary>
        /// Sets every persisted value except EnvironmentGroups and the logo and icon fields, which
        /// keep their defaults.
        /// </summary>
        protected InsightsReport(InsightsReportId id,
            SpaceId spaceId,
            string name,
            string description,
            ReferenceCollection<ProjectGroupId> projectGroupIds,
            ReferenceCollection<ProjectId> projectIds,
            ReferenceCollection<ChannelId> channelIds,
            InsightsReportTenantMode tenantMode,
            ReferenceCollection<TenantId> tenantIds,
            ReferenceCollection<TagCanonicalId> tenantTagIds,
            DateTimeZone timeZone)
        {
            Id = id;
            SpaceId = spaceId;
            Name = name;
            Description = description;
            ProjectGroupIds = projectGroupIds;
            ProjectIds = projectIds;
            ChannelIds = channelIds;
            TenantMode = tenantMode;
            TenantTagIds = tenantTagIds;
            TenantIds = tenantIds;
            TimeZone = timeZone;
        }

        /// <summary>
        /// Hides the base Aggregate Id with the typed id. The explicit IId&lt;string&gt;.Id below
        /// exposes the typed id's string Value.
        /// </summary>
        public new InsightsReportId Id { get; private set; }

        string IId<string>.Id => Id.Value;

        public SpaceId SpaceId { get; private set; }
        public string Name { get; private set; }
        public string Description { get; private set; }

        public ReferenceCollection<ProjectId> ProjectIds { get; private set; }
        public ReferenceCollection<ProjectGroupId> ProjectGroupIds { get; private set; }
        public ReferenceCollection<ChannelId> ChannelIds { get; private set; }
        public InsightsReportTenantMode TenantMode { get; private set; }
        public ReferenceCollection<TenantId> TenantIds { get; private set; }
        public ReferenceCollection<TagCanonicalId> TenantTagIds { get; private set; }
        /// <summary>
        /// Kept in the JSON column rather than a mapped column. The setter replaces the list that
        /// Json holds.
        /// </summary>
        [NotMapped]
        public List<InsightsEnvironmentGroup> EnvironmentGroups
        {
            get => Json.EnvironmentGroups;
            private set => Json.EnvironmentGroups = value;
        }

        public DateTimeZone TimeZone { get; private set; }

        // We use the below fields to store logos uploaded by the user.
        public LogoAttachmentKey? LogoAttachmentKey { get; private set; }
        public LogoAttachmentMimeType? LogoAttachmentMimeType { get; private set; }

        // The below are for the built-in icons
        [NotMapped]
        public string? IconId { get => Json.IconId; private set => Json.IconId = value; }
        [NotMapped]
        public string? IconColor { get => Json.IconColor; private set => Json.IconColor = value; }

        [NotMapped]
        public Icon? Icon
        {
            get
            {
                // An icon is reported only when both its id and its colour are set; a report with
                // just one of them has no Icon.
                if (IconId == null || IconColor == null)
                    return null;

                // A new Icon is built on each read, so changing the returned object does not alter
                // the report.
                return new Icon(IconId, IconColor);
            }
        }

        /// <summary>
        /// The class's UniqueConstraint covers Name together with SpaceId, so moving a report can
        /// collide with a report of the same name in the target space.
        /// </summary>
        public void ChangeSpaceId(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        public void ChangeName(string name)
        {
            Name = name;
        }

        public void ChangeDescription(string description)
        {
            Description = description;
        }

        /// <summary>
        /// Each of these Change methods replaces its property wholesale, with no validation or
        /// merging with the old value.
        /// </summary>
        public void ChangeProjectGroupIds(ReferenceCollection<ProjectGroupId> projectGroupIds)
        {
            ProjectGroupIds = projectGroupIds;
        }

        public void ChangeProjectIds(ReferenceCollection<ProjectId> projectIds)
        {
            ProjectIds = projectIds;
        }

        public void ChangeChannelIds(ReferenceCollection<ChannelId> channelIds)
        {
            ChannelIds = channelIds;
        }

        public void ChangeTenantIds(ReferenceCollection<TenantId> tenantIds)
        {
            TenantIds = tenantIds;
        }

        public void ChangeTenantTagIds(ReferenceCollection<TagCanonicalId> tenantTagIds)
        {
            TenantTagIds = tenantTagIds;
        }

        public void ChangeTenantMode(InsightsReportTenantMode tenantMode)
        {
            TenantMode = tenantMode;
        }

        public void ChangeEnvironmentGroups(List<InsightsEnvironmentGroup> environmentGroups)
        {
            // Writes through to Json.EnvironmentGroups, so the new list is what gets persisted
            // with the JSON column.
            EnvironmentGroups = environmentGroups;
        }

        public void ChangeTimeZone(DateTimeZone timeZone)
        {
            TimeZone = timeZone;
        }

        /// <summary>
        /// Clears both the uploaded-logo fields and the built-in icon fields, which leaves Icon
        /// null.
        /// </summary>
        public void RemoveLogo()
        {
            LogoAttachmentKey = null;
            LogoAttachmentMimeType = null;
            IconId = null;
            IconColor = null;
        }

        /// <summary>
        /// Setting an uploaded logo clears the built-in icon, so Icon returns null afterwards.
        /// </summary>
        public void ChangeLogo(LogoAttachmentKey key, LogoAttachmentMimeType mimeType)
        {
            LogoAttachmentKey = key;
            LogoAttachmentMimeType = mimeType;
            IconId = null;
            IconColor = null;
        }

        /// <summary>
        /// Choosing a built-in icon clears the uploaded logo's key and MIME type. After the call,
        /// Icon returns a new Icon built from this id and colour.
        /// </summary>
        public void ChangeIconLogo(string iconId, string color)
        {
            LogoAttachmentKey = null;
            LogoAttachmentMimeType = null;
            IconId = iconId;
            IconColor = color;
        }

        [GenerateIDeepCloneable]
        [GenerateIEquatable]
        protected internal partial class JsonColumn : IDeepCloneable<JsonColumn>, IEquatable<JsonColumn>
        {
            /// <summary>
            /// Leaves EnvironmentGroups as an empty list and both icon fields null.
            /// </summary>
            public JsonColumn()
            {
            }

            protected JsonColumn(JsonColumn source)
            {
                // Deep-clones each environment group into a new list. A null source list yields
                // null, which the ! lets through despite the non-nullable type.
                EnvironmentGroups = source.EnvironmentGroups?.Select(x => x.DeepClone()).ToList()!;
                IconId = source.IconId;
                IconColor = source.IconColor;
            }

            public string? IconId { get; set; }
            public string? IconColor { get; set; }
            public List<InsightsEnvironmentGroup> EnvironmentGroups { get; set; } = new();

            public virtual JsonColumn DeepClone()
            {
                return new JsonColumn(this);
            }

            public virtual bool Equals(JsonColumn? other)
            {
                if (other == null)
                    return false;

                if (ReferenceEquals(this, other))
                    return true;

                // Compares the environment group lists first and then the icon id and colour; any
                // difference returns false.
                if (!EquatableHelpers.EnumerablesEqual<InsightsEnvironmentGroup>(EnvironmentGroups, other.EnvironmentGroups))
                    return false;

                if (IconId != other.IconId)
                    return false;

                return IconColor == other.IconColor;
            }

            public override bool Equals(object? obj)
            {
                return Equals(obj as JsonColumn);
            }

            public override int GetHashCode()
            {
                var hash = new HashCode();
                if (EnvironmentGroups != null)
                {
                    // Adds each non-null group in list order using the group's own GetHashCode, so
                    // the hash depends on the order of the list. Null entries are skipped.
                    foreach (var environmentGroup in EnvironmentGroups)
                    {
                        if (environmentGroup != null)
                            hash.Add(environmentGroup);
                    }
                }

                // Null icon fields add nothing, matching the null-tolerant comparisons in Equals.
                if (IconId != null)
                    hash.Add(IconId);

                if (IconColor != null)
                    hash.Add(IconColor);

                return hash.ToHashCode();
            }
        }
    }
}
