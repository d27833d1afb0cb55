/*
 * Maps teams for EF Core persistence, read-model views, audit snapshots and export/import. Both
 * team subtypes share one table and are told apart by a discriminator column. Each team owns its
 * external security groups, and a configurable team also owns its members. The property converters
 * turn these owned sets into reference lists and back for export and audit. The query extension
 * selects read-model teams that a user belongs to, either directly or through a shared security
 * group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Newtonsoft.Json;
using Octopus.Core.Resources;
using Octopus.Core.Serialization.AuditModel;
using Octopus.Core.Serialization.ExportModel;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Model.Users
{
    public sealed record TeamReadModelExternalSecurityGroup(string GroupId, string DisplayName, bool DisplayIdAndName);

    /// <summary>
    /// Snapshot of the fields that both team subtypes share, taken when the audit object is
    /// constructed. It is abstract, so only a subtype snapshot can be created.
    /// </summary>
    public abstract class TeamAudit
    {
        protected TeamAudit(Team input)
        {
            SpaceId = input.SpaceId;
            Id = input.Id;
            Name = input.Name;
            Description = input.Description;
            Slug = input.Slug;
            // Each group becomes a named reference item, keeping its ID, display name and display
            // flag.
            ExternalSecurityGroups = TeamExternalSecurityGroupsPropertyConverter.Audit(input.TeamExternalSecurityGroups);
        }

        public SpaceId SpaceId { get; }

        public string? Id { get; }

        public string Name { get; }

        public string? Description { get; }

        public string Slug { get; }

        public List<NamedReferenceItemAudit> ExternalSecurityGroups { get; }
    }

    public class ConfigurableTeamAudit : TeamAudit
    {
        public ConfigurableTeamAudit(ConfigurableTeam input) : base(input)
        {
            // Only configurable teams list their members; the everyone-team audit has no member
            // field.
            MemberUserIds = TeamMembersPropertyConverter.Audit(input.TeamMembers);
        }

        public ReferenceCollection<UserId> MemberUserIds { get; }
    }

    public class EveryoneTeamAudit : TeamAudit
    {
        public EveryoneTeamAudit(EveryoneTeam input) : base(input)
        {
        }
    }

    /// <summary>
    /// Shared mapping for the team hierarchy; the subtype configurations below add subtype-specific
    /// parts on top of it.
    /// </summary>
    public class TeamEntityTypeConfiguration : IEntityTypeConfiguration<Team>
    {
        public void Configure(EntityTypeBuilder<Team> builder)
        {
            // EF reads the "TeamType" column to choose which subtype to build when a row is
            // loaded. A new subtype must be registered here, or EF cannot map its rows.
            builder.HasDiscriminator<TeamType>("TeamType")
                .HasValue<ConfigurableTeam>(TeamType.Configurable)
                .HasValue<EveryoneTeam>(TeamType.Everyone);

            // Marks DataVersion as a database-generated concurrency token, so saving with an
            // out-of-date value raises a concurrency exception.
            builder.Property(t => t.DataVersion)
                .IsRowVersion();

            // The group type has no key of its own, so it gets a shadow TeamId foreign key back to
            // the team and a shadow long Id as its primary key.
            builder.OwnsMany(t => t.TeamExternalSecurityGroups,
                teamExternalSecurityGroupBuilder =>
                {
                    teamExternalSecurityGroupBuilder.WithOwner()
                        .HasForeignKey("TeamId");
                    teamExternalSecurityGroupBuilder.Property<long>("Id");
                    teamExternalSecurityGroupBuilder.HasKey("Id");
                });
        }
    }

    public class ConfigurableTeamEntityTypeConfiguration : IEntityTypeConfiguration<ConfigurableTeam>
    {
        public void Configure(EntityTypeBuilder<ConfigurableTeam> builder)
        {
            builder.OwnsMany(t => t.TeamMembers,
                teamMemberBuilder =>
                {
                    teamMemberBuilder.WithOwner()
                        .HasForeignKey("TeamId");

                    // The composite key allows one row per user per team, so saving the same user
                    // twice in one team breaks the key.
                    teamMemberBuilder.HasKey(nameof(TeamMember.UserId), "TeamId");
                });
        }
    }

    public class EveryoneTeamEntityTypeConfiguration : IEntityTypeConfiguration<EveryoneTeam>
    {
        public void Configure(EntityTypeBuilder<EveryoneTeam> builder)
        {
        }
    }

    public class TeamReadModelEntityTypeConfiguration : IEntityTypeConfiguration<TeamReadModel>
    {
        public void Configure(EntityTypeBuilder<TeamReadModel> builder)
        {
            // The read model maps to a view and not a table, so the owned collections below are
            // also mapped to views.
            builder.ToView("Team");

            builder.OwnsMany(t => t.TeamMembers,
                teamMemberBuilder =>
                {
                    teamMemberBuilder.ToView("TeamReadModelMember");
                    teamMemberBuilder.WithOwner()
                        .HasForeignKey("TeamId");

                    // The read-model member key mirrors the writable mapping: UserId plus TeamId.
                    teamMemberBuilder.HasKey(nameof(TeamReadModelMember.UserId), "TeamId");
                });

            builder.OwnsMany(t => t.TeamExternalSecurityGroups,
                teamExternalSecurityGroupBuilder =>
                {
                    teamExternalSecurityGroupBuilder.ToView("TeamExternalSecurityGroup");
                    teamExternalSecurityGroupBuilder.WithOwner()
                        .HasForeignKey("TeamId");
                    teamExternalSecurityGroupBuilder.Property<long>("Id");
                    teamExternalSecurityGroupBuilder.HasKey("Id");
                });
        }
    }

    [IsExportModelFor(typeof(Team))]
    public class TeamExport
    {
        /// <summary>
        /// Used by JSON deserialization, which fills the properties through their setters.
        /// </summary>
        [JsonConstructor]
        public TeamExport()
        {
        }

        public TeamExport(Team input)
        {
            SpaceId = input.SpaceId;
            Id = input.Id;
            Name = input.Name;
            Description = input.Description;
            Slug = input.Slug;
            // An everyone team exports an empty member list. Any other subtype than the two
            // handled here throws, so a new subtype needs a branch.
            MemberUserIds = input is EveryoneTeam
                ? []
                : input is ConfigurableTeam configurableTeam
                    ? TeamMembersPropertyConverter.Export(configurableTeam.TeamMembers)
                    : throw new InvalidOperationException($"Unrecognised {typeof(Team)} subtype {input.GetType()}");
            ExternalSecurityGroups = TeamExternalSecurityGroupsPropertyConverter.Export(input.TeamExternalSecurityGroups);
            LastModified = input.LastModified;
            // ToArray gives the export its own byte array; a null row version stays null.
            DataVersion = input.DataVersion?.ToArray();
        }

        public SpaceId? SpaceId { get; set; }
        public string? Id { get; set; }
        public string Name { get; set; }
        public string? Description { get; set; }
        public string Slug { get; set; }
        public ReferenceCollection<UserId> MemberUserIds { get; set; }
        public List<NamedReferenceItemExport> ExternalSecurityGroups { get; set; }
        public DateTimeOffset LastModified { get; set; }
        public byte[]? DataVersion { get; set; }
    }

    /// <summary>
    /// Converts a team's external security groups to export items, audit items, and back from
    /// export items.
    /// </summary>
    public class TeamExternalSecurityGroupsPropertyConverter : IExportablePropertyConverter<IReadOnlySet<TeamExternalSecurityGroup>, List<NamedReferenceItemExport>>,
        IAuditablePropertyConverter<IReadOnlySet<TeamExternalSecurityGroup>, List<NamedReferenceItemAudit>>
    {
        public static List<NamedReferenceItemExport> Export(IReadOnlySet<TeamExternalSecurityGroup> externalSecurityGroups)
        {
            // Items come out in the set's enumeration order, which the set does not fix.
            return externalSecurityGroups.Select(g => new NamedReferenceItemExport(new NamedReferenceItem(
                g.GroupId,
                g.DisplayName,
                g.DisplayIdAndName
            ))).ToList();
        }

        public static IReadOnlySet<TeamExternalSecurityGroup> Import(List<NamedReferenceItemExport> externalSecurityGroups)
        {
            // Because the result is a HashSet, imported items equal under
            // TeamExternalSecurityGroup equality end up as one group. The null-forgiving operator
            // assumes every imported item has a display name.
            return new HashSet<TeamExternalSecurityGroup>(externalSecurityGroups.Select(g => new TeamExternalSecurityGroup(
                g.Id,
                g.DisplayName!,
                g.DisplayIdAndName
            )));
        }

        public static List<NamedReferenceItemAudit> Audit(IReadOnlySet<TeamExternalSecurityGroup> externalSecurityGroups)
        {
            return externalSecurityGroups.Select(g => new NamedReferenceItemAudit(new NamedReferenceItem(
                g.GroupId,
                g.DisplayName,
                g.DisplayIdAndName
            ))).ToList();
        }
    }

    public class TeamMembersPropertyConverter
    {
        /// <summary>
        /// HashSet.Add ignores a member equal to one already added, so repeated IDs yield at most
        /// one member each by TeamMember equality.
        /// </summary>
        public static HashSet<TeamMember> Import(ReferenceCollection<UserId> input)
        {
            var output = new HashSet<TeamMember>();
            foreach (var teamMember in input.Select(id => new TeamMember(id)))
            {
                output.Add(teamMember);
            }
            return output;
        }

        /// <summary>
        /// Adds each member's UserId to a new collection; Audit below does the same.
        /// </summary>
        public static ReferenceCollection<UserId> Export(IReadOnlySet<TeamMember> input)
        {
            var output = new ReferenceCollection<UserId>();

            foreach (var teamMember in input.Select(teamMember => teamMember.UserId))
            {
                output.Add(teamMember);
            }

            return output;
        }

        public static ReferenceCollection<UserId> Audit(IReadOnlySet<TeamMember> input)
        {
            var output = new ReferenceCollection<UserId>();

            foreach (var teamMemberUserId in input.Select(teamMember => teamMember.UserId))
            {
                output.Add(teamMemberUserId);
            }

            return output;
        }
    }

    public static class TeamQueryableExtensionMethods
    {
        public static IQueryable<TeamReadModel> WhereUserIsMember(
            this IQueryable<TeamReadModel> query,
            User user)
        {
            // The user's groups are fetched once, before the query is built, and enter the query
            // as a fixed collection.
            var userSecurityGroups = user.GetSecurityGroups();
            // A team matches if the user is a direct member, or if any of the user's group IDs is
            // among the team's group IDs. For example, a user in groups g1 and g2 matches a team
            // with no members whose only group is g2.
            return query.Where(t =>
                t.TeamMembers.Select(tm => tm.UserId).Contains(user.Id)
                ||
                userSecurityGroups.Any(g => t.TeamExternalSecurityGroups.Select(tg => tg.GroupId).Contains(g))
            );
        }
    }
}
