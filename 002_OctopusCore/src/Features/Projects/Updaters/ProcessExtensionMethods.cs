/*
 * Extension methods that build Modified audit events scoped to a space: one for a project's
 * variable set, and one for a channel whose rules were removed because the steps they referenced
 * were removed. Each wraps an event, built from text and references, in a ModifyEvent attached to
 * the changed model through ForModel.
 */
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Projects.Updaters
{
    public static class ProcessExtensionMethods
    {
        public static IModifyEvent BuildModifyEvent(
            this VariableSet variableSet,
            SpaceId spaceId,
            Project project)
        {

            // The variable set event also relates to the set's legacy string id, so it is tied to
            // that document as well as to the project.
            var newEvent = new ModifyEvent<VariableSet, VariableSetIdentifier>(
                Core.Model.Events.Event.Build(Core.Model.Events.EventCategory.Modified, spaceId)
                    .Append("Variables for ")
                    .AppendReference(project.Name, project.Id)
                    .Append(" were changed")
                    .AlsoRelatesTo(variableSet.Id.ToLegacyStringId())
                    .ForModel(variableSet)
            );


            return newEvent;
        }

        public static IModifyEvent BuildModifyEvent(
            this Channel channel,
            SpaceId spaceId,
            Project project)
        {
            return new ModifyEvent<Channel, string>(
                Core.Model.Events.Event.Build(Core.Model.Events.EventCategory.Modified, spaceId)
                    .Append("Rules and Rule Steps removed for channel ")
                    .AppendReference(channel.Name, channel.Id)
                    .Append(" on project ")
                    .AppendReference(project.Name, project.Id)
                    .Append(" due to referenced steps being removed.")
                    .ForModel(channel)
            );
        }
    }
}
