using System;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Events.MessageContracts
{
    /// <summary>
    /// Events class specifically for serialisation to Csv. The Generic Resource class means when serialised
    /// to CSV is pulls out lots of unwanted data.
    ///
    /// Client side serialisation would be more performant in this case as you can be selective of the
    /// properties that you serialise.
    /// </summary>
    public class EventCsvResource
    {
        /// <summary>
        /// The property order here sets the CSV column order if the serializer follows declaration
        /// order.
        /// </summary>
        public string? Id { get; set; }
        public ProjectId? ProjectId { get; set; }
        public DeploymentEnvironmentId? EnvironmentId { get; set; }
        public TenantId? TenantId { get; set; }
        public ReleaseId? ReleaseId { get; set; }
        public DeploymentId? DeploymentId { get; set; }
        public string? IpAddress { get; set; }
        public EventCategory? Category { get; set; }
        public UserId? UserId { get; set; }
        public string? Username { get; set; }
        /// <summary>
        /// Occurred and AutoId are not nullable, so every row has them; AutoId breaks ties when two
        /// events share the same Occurred time.
        /// </summary>
        public DateTimeOffset Occurred { get; set; }
        public string? Message { get; set; }
        public string? Comments { get; set; }
        public string? Details { get; set; }
        public string? IdentityEstablishedWith { get; set; }
        public string? UserAgent { get; set; }
        public SpaceId? SpaceId { get; set; }
        /// <summary>
        /// AutoId is the same value the FromAutoId and ToAutoId filters bound, so an export can be
        /// resumed from the last AutoId it contains.
        /// </summary>
        public long AutoId { get; set; }
    }
}
