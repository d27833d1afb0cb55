/*
 * Describes a step that runs a script on machines in its destination roles. Name and script are
 * checked only for null, so empty values pass. Duplicate keeps Id and clones the role collection,
 * and LogicalId is the step name.
 */
namespace Octopus.Core.Model
{
    public class ScriptStep : Step, ITargetMachines
    {
        public ScriptStep(string name, string script)
        {
            Guard.ArgumentNotNull(name, "name");
            Guard.ArgumentNotNull(script, "script");

            Name = name;
            Script = script;
            DestinationRoles = new DocumentReferenceCollection();
        }

        public string Script { get; set; }

        public DocumentReferenceCollection DestinationRoles { get; private set; }

        public override Step Duplicate()
        {
            return new ScriptStep(Name, Script)
            {
                Id = Id,
                DestinationRoles = DestinationRoles.Clone()
            };
        }

        public override string LogicalId => Name;
    }
}
