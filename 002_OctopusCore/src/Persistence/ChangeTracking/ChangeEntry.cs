/*
 * Holds a tracked object's current value and change state, along with a function that produces its
 * original value when asked. The generic subclass adapts a typed function to the object-typed base
 * and casts results back to TDocument.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Octopus.Core.Persistence.ChangeTracking
{
    public class ChangeEntry
    {
        private readonly Func<object, object?> getOriginalValue;

        public ChangeEntry(object currentValue, ChangeEntryState state, Func<object, object?> getOriginalValue)
        {
            this.getOriginalValue = getOriginalValue;
            CurrentValue = currentValue;
            State = state;
        }

        public virtual object? GetOriginalValue()
        {
            return getOriginalValue.Invoke(CurrentValue);
        }

        public virtual object CurrentValue { get; }

        public virtual ChangeEntryState State { get; }
    }

    public class ChangeEntry<
#pragma warning disable CS8632
        TDocument> : ChangeEntry
#pragma warning restore CS8632
        where TDocument : class
    {
        /// <summary>
        /// The wrapped lambda casts the stored object to TDocument only when it is called, so a
        /// value of another type fails at GetOriginalValue rather than here.
        /// </summary>
        public ChangeEntry(object currentValue, ChangeEntryState state, Func<TDocument, TDocument?> getOriginalValue) :
            base(currentValue, state, 
                e => getOriginalValue((TDocument)e)
            )
        {
        }

        public override TDocument? GetOriginalValue()
        {
            return (TDocument?)base.GetOriginalValue();
        }

        public override TDocument CurrentValue => (TDocument) base.CurrentValue;
    }
}
