/*
 * Converts an event notification subscription filter into its resource.
 */
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Extensions;
using Octopus.Core.Extensions;

namespace Octopus.Core.Mapping.Mappings.EventNotificationSubscriptionFilterMappings;

public static class EventNotificationSubscriptionFilterExtensionMethods
{
    /// <summary>
    /// Each of the ten id collections (document types, environments, agents, categories, groups,
    /// project groups, projects, tags, tenants and users) becomes a reference collection under the
    /// same name.
    /// </summary>
    public static EventNotificationSubscriptionFilterResource ToEventNotificationSubscriptionFilterResource(this EventNotificationSubscriptionFilter source)
    {
        return new EventNotificationSubscriptionFilterResource
        {
            DocumentTypes = source.DocumentTypes.ToReferenceCollection(),
            Environments = source.Environments.ToReferenceCollection(),
            EventAgents = source.EventAgents.ToReferenceCollection(),
            EventCategories = source.EventCategories.ToReferenceCollection(),
            EventGroups = source.EventGroups.ToReferenceCollection(),
            ProjectGroups = source.ProjectGroups.ToReferenceCollection(),
            Projects = source.Projects.ToReferenceCollection(),
            Tags = source.Tags.ToReferenceCollection(),
            Tenants = source.Tenants.ToReferenceCollection(),
            Users = source.Users.ToReferenceCollection()
        };
    }
}
