using System.ComponentModel.DataAnnotations;
using NodaTime;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Insights.Reports.MessageContracts
{
    /// <summary>
    /// Request to create an insights report in a space. Null filter collections are turned into
    /// empty ones so handlers never see null.
    /// </summary>
    [MessageContract]
    [ExperimentalAttribute]
    public class CreateInsightsReportCommand : ICommand<CreateInsightsReportCommand, CreateInsightsReportResponse>
    {
        public const string CommandDescription = "Create an Insights Report";

        /// <summary>
        /// Parameterless constructor for serialization; it leaves collections unset.
        /// </summary>
        protected CreateInsightsReportCommand() { }

        public CreateInsightsReportCommand(
            SpaceId spaceId,
            string name,
            ReferenceCollection<Core.Model.Projects.ProjectGroupId>? projectGroupIds,
            ReferenceCollection<ProjectId>? projectIds,
            ReferenceCollection<ChannelId>? channelIds,
            ReferenceCollection<TenantId>? tenantIds,
            ReferenceCollection<TagCanonicalName>? tenantTags,
            IReadOnlyList<InsightsEnvironmentGroupResource>? environmentGroups,
            DateTimeZone timeZone) 
        {
            SpaceId = spaceId;
            Name = name;
            // A null collection becomes empty, meaning no filter of that kind is applied.
            ProjectGroupIds = projectGroupIds ?? new ReferenceCollection<Core.Model.Projects.ProjectGroupId>();
            ProjectIds = projectIds ?? new ReferenceCollection<ProjectId>();
            ChannelIds = channelIds ?? new ReferenceCollection<ChannelId>();
            TenantIds = tenantIds ?? new ReferenceCollection<TenantId>();
            TenantTags = tenantTags ?? new ReferenceCollection<TagCanonicalName>();
            // A missing group list becomes an empty array, not null.
            EnvironmentGroups = environmentGroups ?? Array.Empty<InsightsEnvironmentGroupResource>();
            // A null time zone falls back to UTC.
            TimeZone = timeZone ?? DateTimeZone.Utc;
        }

        /// <summary>
        /// The following collections are marked required, yet their summaries call them optional.
        /// Callers may send empty lists, and the constructor supplies them when they are null.
        /// </summary>
        [Required]
        public SpaceId SpaceId { get; set; }
        /// <summary>
        ///     The name of the Insights Report.
        ///     <br></br>
        ///     200 character limit. Required.
        /// </summary>
        [Required(ErrorMessage = "Insights Reports must have a name.")]
        [MaxLength(200, ErrorMessage = "Name must be less than 200 characters.")]
        public string Name { get; set; }
        /// <summary>
        ///     The description of the Insights Report.
        ///     <br></br>
        ///     10240 <see cref="char" /> limit. Optional.
        /// </summary>
        [Optional]
        public string? Description { get; set; }
        /// <summary>
        ///     The unique project groups to filter within the Insights Report.
        ///     <br></br>
        ///     50 limit. Optional.
        /// </summary>
        [Required]
        public ReferenceCollection<Core.Model.Projects.ProjectGroupId> ProjectGroupIds { get; set; }
        /// <summary>
        ///     The unique projects to filter within the Insights Report.
        ///     <br></br>
        ///     50 limit. Optional.
        /// </summary>
        [Required]
        public ReferenceCollection<ProjectId> ProjectIds { get; set; }
        /// <summary>
        ///     The unique channels to filter within the Insights Report.
        ///     <br></br>
        ///     50 limit. Optional.
        /// </summary>
        [Required]
        public ReferenceCollection<ChannelId> ChannelIds { get; set; }
        /// <summary>
        ///     The unique tenants to filter within the Insights Report.
        ///     <br></br>
        ///     50 limit. Optional.
        /// </summary>
        [Required]
        public ReferenceCollection<TenantId> TenantIds { get; set; }
        /// <summary>
        ///     The unique tenant tags to filter within the Insights Report.
        ///     <br></br>
        ///     50 limit. Optional.
        /// </summary>
        [Required]
        public ReferenceCollection<TagCanonicalName> TenantTags { get; set; }

        /// <summary>
        ///     The Tenant mode to use for this Insights Report. Optional.
        /// </summary>
        [Optional]
        public InsightsReportTenantMode TenantMode { get; set; }
        
        /// <summary>
        ///     The environment groups to be added to the Insights Report with a unique name. Required.
        /// </summary>
        [Required]
        public IReadOnlyList<InsightsEnvironmentGroupResource> EnvironmentGroups { get; set; }
        
        /// <summary>
        ///     The time zone to use for this Insights Report. Required.
        /// </summary>
        [Required]
        public DateTimeZone TimeZone { get; set; }

    }
}
