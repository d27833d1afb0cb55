/*
 * Holds a custom field name and an optional description for a channel.
 * Channel.ChangeCustomFieldDefinitions allows at most 10 definitions and rejects names that repeat
 * when case is ignored. DeepClone copies both strings into a new instance.
 */
using Octopus.Data.Model.Cloning;

namespace Octopus.Core.Model.Projects
{
    public class ChannelCustomFieldDefinition : IDeepCloneable<ChannelCustomFieldDefinition>
    {
        public ChannelCustomFieldDefinition()
        {
        }

        public ChannelCustomFieldDefinition(string fieldName, string description)
        {
            FieldName = fieldName;
            Description = description;
        }

        public string FieldName { get; set; } = null!;
        public string? Description { get; set; }

        public ChannelCustomFieldDefinition DeepClone()
        {
            return new ChannelCustomFieldDefinition(FieldName, Description!);
        }
    }
}
