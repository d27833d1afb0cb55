using System.ComponentModel.DataAnnotations;
using Octopus.Core.Configuration;

namespace Octopus.Core.Model.Configuration.Events
{
    /// <summary>
    /// Raised when the retention policy cron expression changes. It carries the whole configuration
    /// rather than single fields.
    /// </summary>
    public class RetentionPolicyCronExpressionChangedDomainEvent : IDomainEvent
    {
        public RetentionPolicyCronExpressionChangedDomainEvent(
            RetentionPoliciesConfiguration model)
        {
            Model = model;
        }

        /// <summary>
        /// The latest state of the RetentionPoliciesConfiguration that subscribers can
        /// use to pull any required information from, rather than needing multiple
        /// properties on this class.
        /// </summary>
        [Required]
        public RetentionPoliciesConfiguration Model { get; }
    }
}
