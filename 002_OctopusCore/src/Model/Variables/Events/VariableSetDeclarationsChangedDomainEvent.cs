using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Infrastructure.DomainEvents;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.VariableSets.Events;
using Octopus.Variables;

namespace Octopus.Core.Model.Variables.Events
{
    /// <summary>
    /// Domain event for when a variable set's declarations are changed.
    /// </summary>
    public class VariableSetDeclarationsChangedDomainEvent : IDomainEvent, IMapToApiEvent
    {
        /// <param name="added">Variable declarations added</param>
        /// <param name="removed">Variable declarations that were removed</param>
        /// <exception cref="ArgumentException">A declaration is both added and removed</exception>
        public VariableSetDeclarationsChangedDomainEvent(VariableSet variableSet, IReadOnlyCollection<VariableDeclaration> added, IReadOnlyCollection<VariableDeclaration> removed)
        {
            // Overlap is tested with VariableDeclarationEqualityComparer, not reference equality,
            // so two separate but equal declarations still count as a clash. Empty collections
            // always pass.
            if (added.Intersect(removed, VariableDeclarationEqualityComparer.Instance) is var intersect && intersect.Any())
            {
                throw new ArgumentException("Duplicate declarations found in both added and removed collections", nameof(added));
            }

            // The collections are stored as given, not copied.
            VariableSet = variableSet;
            Added = added;
            Removed = removed;
        }

        public VariableSet VariableSet { get; }

        /// <summary>
        /// Variable declarations added
        /// </summary>
        public IReadOnlyCollection<VariableDeclaration> Added { get; }

        /// <summary>
        /// Variable declarations that were removed
        /// </summary>
        public IReadOnlyCollection<VariableDeclaration> Removed { get; }

        /// <summary>
        /// Consumers get only the owner id of the variable set and must reload it to see what
        /// changed.
        /// </summary>
        public IEvent ToApiEvent() => new VariableSetDeclarationsChangedEvent(this.VariableSet.OwnerId);

        public MessageDestination PublishTo() => MessageDestination.NServiceBus;
    }
}
