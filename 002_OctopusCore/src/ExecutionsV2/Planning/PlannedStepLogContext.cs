/*
 * Holds the correlation id that a planned step's task log is created with. The id is kept in a
 * Lazy, so an id given as a function is computed on the first read of CorrelationId and reused on
 * later reads. The setter replaces the Lazy with one that already holds the value.
 */
using System;
using Newtonsoft.Json;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.MessageContracts.Diagnostics;

namespace Octopus.Core.ExecutionsV2.Planning
{
    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public partial class PlannedStepLogContext
    {
        Lazy<CorrelationId> correlationId;

        [JsonConstructor]
        public PlannedStepLogContext(CorrelationId correlationId)
        {
            this.correlationId = new Lazy<CorrelationId>(correlationId);
        }

        /// <summary>
        /// The function runs once, on the first read of CorrelationId, not here.
        /// </summary>
        public PlannedStepLogContext(Func<CorrelationId> deferredCorrelationId)
        {
            correlationId = new Lazy<CorrelationId>(deferredCorrelationId);
        }

        public CorrelationId CorrelationId
        {
            get => correlationId.Value;
            protected set => correlationId = new Lazy<CorrelationId>(value);
        }
    }
}
