/*
 * A deployment step that carries instruction text, a set of environment references and an optional
 * authorizing group id.
 */
using System.Collections.Generic;

namespace Octopus.Core.Model
{
    public class ManualStep : Step
    {
        public ManualStep(string name, string instructions)
        {
            Guard.ArgumentNotNull(name, "name");
            Guard.ArgumentNotNull(instructions, "instructions");
            Name = name;
            Instructions = instructions;
            Environments = new DocumentReferenceCollection();
        }

        public string Instructions { get; set; }

        public DocumentReferenceCollection Environments { get; private set; }

        public string AuthorizingGroupId { get; set; }

        public override Step Duplicate()
        {
            // The copy keeps the same Id and gets its own environment collection filled with the
            // same references, so later edits to either list do not affect the other.
            var duplicated = new ManualStep(Name, Instructions) { AuthorizingGroupId = AuthorizingGroupId };
            duplicated.Id = Id;
            duplicated.Environments.AddRange(Environments);
            return duplicated;
        }

        public override string LogicalId
        {
            // The step's name serves as its logical id.
            get { return Name; }
        }
    }
}
