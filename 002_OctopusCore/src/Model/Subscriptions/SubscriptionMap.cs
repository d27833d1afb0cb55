/*
 * Maps subscriptions to storage with ids prefixed Subscriptions and promotes name, type (up to 50
 * characters), disabled flag and space to columns. Names must be unique within each space.
 */
using Nevermore.Mapping;
using Octopus.Core.Resources;

namespace Octopus.Core.Model.Subscriptions
{
    public class SubscriptionMap : DocumentMap<Subscription>
    {
        public SubscriptionMap()
        {
            IdPrefix = "Subscriptions";
            Column(m => m.Name);
            Column(m => m.Type).WithMaxLength(50);
            Column(m => m.IsDisabled);
            Column(m => m.SpaceId);
            Unique("SubscriptionNameUniquePerSpace", new[] { "Name", "SpaceId" }, "A subscription with this name already exists. Please choose a different name.");
        }
    }
}
