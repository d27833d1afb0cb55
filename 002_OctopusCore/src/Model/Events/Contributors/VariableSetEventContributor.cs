/*
 * Turns variable set creation and modification into audit events by loading the owning project or
 * library variable set through a system runner and naming it in the message. Creation is audited
 * only for project variables, with frozen sets reported as snapshots. Modification covers both
 * owner kinds and yields nothing for any other kind. The three static builders produce the message
 * text, and each links the event to a related id as well as the owner.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Events.Contributors
{
    /// <summary>
    /// Audits variable set changes.
    /// A variable set can be associated with different ownership types (e.g: Project, LibraryVariableSet);
    /// the contributor outputs a different message depending on the owner and operation type.
    /// </summary>
    public class VariableSetEventContributor : DefaultEventContributor<VariableSet, VariableSetIdentifier>
    {
        /// <summary>
        /// Both stores are injected once and used only to look up owner names and ids for messages.
        /// </summary>
        readonly IDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore;
        readonly IDocumentStore<Project, string> projectDocumentStore;

        public VariableSetEventContributor(IDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore,
            IDocumentStore<Project, string> projectDocumentStore)
        {
            this.libraryVariableSetDocumentStore = libraryVariableSetDocumentStore;
            this.projectDocumentStore = projectDocumentStore;
        }

        public override async IAsyncEnumerable<EventBuilder> Created(VariableSet document, CancellationToken cancellationToken = default)
        {
            // Other variable set kinds yield no creation event.
            if (document is ProjectVariables projectVariables)
            {
                // Auditing is a system-level concern and shouldn't be constrained by permissions.
                var project = await projectDocumentStore.AsSystemRunner("Auditing is a system-level concern and shouldn't be constrained by permissions")
                    .GetAsync(document.OwnerId, cancellationToken);

                // A set that is already frozen when created is reported as a snapshot; both
                // branches use the Created category and differ only in wording.
                if (document.IsFrozen)
                    yield return BuildVariablesSnapshottedEvent(document.SpaceId, project, projectVariables);
                else
                    yield return BuildVariablesCreatedEvent(document.SpaceId, project, projectVariables);
            }
        }

        public override async IAsyncEnumerable<EventBuilder> Modified(VariableSet fromDocument, VariableSet toDocument, CancellationToken cancellationToken = default)
        {
            // A type test on the old document picks which owner store to use, and the set id
            // passed as the related id also comes from the old document.
            if (fromDocument is LibraryVariables)
            {
                // This lookup passes a null reason to the system runner, and the library set's
                // name and id become the reference in the message.
                var libraryVariableSet = await libraryVariableSetDocumentStore.AsSystemRunner(null).GetAsync(fromDocument.OwnerId, cancellationToken);
                yield return BuildVariablesModifiedEvent(toDocument.SpaceId, libraryVariableSet.Name, libraryVariableSet.Id, fromDocument.Id.ToLegacyStringId());
            }
            else if (fromDocument is ProjectVariables projectVariables)
            {
                var project = await projectDocumentStore.AsSystemRunner(null).GetAsync(toDocument.OwnerId, cancellationToken);
                yield return BuildVariablesModifiedEvent(toDocument.SpaceId, project.Name, project.Id, fromDocument.Id.ToLegacyStringId());
            }
        }

        /// <summary>
        /// Used for new unfrozen project variables; the reference points at the project, while the
        /// set itself is attached as a related id.
        /// </summary>
        public static EventBuilder BuildVariablesCreatedEvent(SpaceId spaceId, Project project, VariableSet variableSet)
        {
            return Event.Build(EventCategory.Created, spaceId)
                .Append("Variables for ")
                .AppendReference(project.Name, project.Id)
                .Append(" were created")
                .AlsoRelatesTo(variableSet.Id.ToLegacyStringId());
        }

        public static EventBuilder BuildVariablesSnapshottedEvent(SpaceId spaceId, Project project, VariableSet variableSet)
        {
            return Event.Build(EventCategory.Created, spaceId)
                .Append("Variables for ")
                .AppendReference(project.Name, project.Id)
                .Append(" were snapshotted")
                .AlsoRelatesTo(variableSet.Id.ToLegacyStringId());
        }

        /// <summary>
        /// Takes plain name and id strings so that one builder serves both project and library
        /// owners.
        /// </summary>
        public static EventBuilder BuildVariablesModifiedEvent(SpaceId spaceId, string referenceName, string referenceId, string relatesToId)
        {
            return Event.Build(EventCategory.Modified, spaceId)
                .Append("Variables for ")
                .AppendReference(referenceName, referenceId)
                .Append(" were changed")
                .AlsoRelatesTo(relatesToId);
        }
    }
}
