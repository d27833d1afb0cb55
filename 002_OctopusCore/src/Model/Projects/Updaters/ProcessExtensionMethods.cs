/*
 * Builds audit modify events, in the given space, for a project's variable set and for one of its
 * channels.
 */
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.TinyTypes;

namespace Octopus.Core.Model.Projects.Updaters
{
    public static class ProcessExtensionMethods
    {
        /// <summary>
        /// The message names the project by reference, and the event is also related to the
        /// variable set's legacy string id.
        /// </summary>
        public static IModifyEvent BuildModifyEvent(this VariableSet variableSet, SpaceId spaceId, Project project)
        {
            return new ModifyEvent<VariableSet, VariableSetIdentifier>(Event.Build(EventCategory.Modified, spaceId)
                .Append($"Variables for ").AppendReference(project.Name, project.Id)
                .Append($" were changed").AlsoRelatesTo(variableSet.Id.ToLegacyStringId())
                .ForModel(variableSet));
        }

        /// <summary>
        /// The message says the channel's rules were removed because the steps they referenced were
        /// removed, and the event is built for the channel model.
        /// </summary>
        public static IModifyEvent BuildModifyEvent(this Channel channel, SpaceId spaceId, Project project)
        {
            return new ModifyEvent<Channel, string>(Event.Build(EventCategory.Modified, spaceId)
                .Append($"Rules and Rule Steps removed for channel ").AppendReference(channel.Name, channel.Id)
                .Append($" on project ").AppendReference(project.Name, project.Id)
                .Append($" due to referenced steps being removed.")
                .ForModel(channel));
        }
    }
}
