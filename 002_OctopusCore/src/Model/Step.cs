/*
 * Abstract base for deployment steps: each instance gets a fresh GUID id, and subclasses define
 * how they copy themselves and what their logical id is. ContributeVariables publishes the id,
 * logical id and name, and subclasses call it before adding their own variables. Deleted returns a
 * placeholder step named "(Deleted)".
 */
using Octopus.Shared.Contracts;
using Raven.Imports.Newtonsoft.Json;

namespace Octopus.Core.Model
{
    public abstract class Step : IContributeVariables
    {
        protected Step()
        {
            // Every new instance gets a new GUID; Duplicate implementations overwrite it with the
            // source's Id.
            Id = Id = System.Guid.NewGuid().ToString();
        }

        public abstract Step Duplicate();

        public string Id { get; protected set; }
        public string Name { get; set; }
        public bool IsEnabled { get; set; }

        /// <summary>
        /// JsonIgnore keeps the computed LogicalId out of the serialized document.
        /// </summary>
        [JsonIgnore]
        public abstract string LogicalId { get; }

        /// <summary>
        /// Builds a new placeholder on every access, so two reads give distinct objects.
        /// </summary>
        public static Step Deleted
        {
            get { return new DeletedStep(); }
        }

        public virtual void ContributeVariables(VariableDictionary variables)
        {
            variables.Set(SpecialVariables.Step.Id, Id);
            variables.Set(SpecialVariables.Step.LogicalId, LogicalId);
            variables.Set(SpecialVariables.Step.Name, Name);
        }

        class DeletedStep : Step
        {
            public DeletedStep()
            {
                Name = "(Deleted)";
            }

            /// <summary>
            /// The placeholder cannot be copied; Duplicate always throws NotSupportedException.
            /// </summary>
            public override Step Duplicate()
            {
                throw new System.NotSupportedException();
            }

            public override string LogicalId
            {
                // Empty, so the LogicalId variable contributed for the placeholder is an empty
                // string.
                get { return string.Empty; }
            }
        }
    }
}
