/*
 * Resource that holds how many days events are kept before they move to long-term storage, with
 * display metadata for an edit form.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using Octopus.Data.Model;
using LinkCollection = CalvaDor.MessageContracts.LinkCollection;

namespace Octopus.Core.Resources.EventRetention
{
    public class EventRetentionConfigurationResource : IId, IResource
    {
        public const string EventRetentionDaysDescription = "Any events outside this retention range will be moved to long-term storage.";
        public string Id { get; set; }

        public LinkCollection Links { get; set; }

        [DisplayName("Enter retention days")]
        [Description(EventRetentionDaysDescription)]
        [Required]
        public int EventRetentionDays { get; set; } = 90;
    }
}
