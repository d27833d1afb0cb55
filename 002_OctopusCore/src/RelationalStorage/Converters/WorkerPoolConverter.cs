/*
 * Gives the inherited-class converter the WorkerPoolType property as its type discriminator and a
 * static map from each pool type's enum name to the WorkerPool class to create.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Model.WorkerPools;
using CalvaDor.Extensibility.JsonConverters;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace Octopus.Core.RelationalStorage.Converters
{
    public class WorkerPoolConverter : InheritedClassConverter<WorkerPool>
    {
        /// <summary>
        /// DynamicWorkerPool is qualified to name the type in Octopus.Core.Model.WorkerPools.
        /// </summary>
        private static readonly IDictionary<string, Type> mappings = new Dictionary<string, Type>
        {
            {WorkerPoolType.DynamicWorkerPool.ToString(), typeof(Model.WorkerPools.DynamicWorkerPool)},
            {WorkerPoolType.StaticWorkerPool.ToString(), typeof(StaticWorkerPool)}
        };

        protected override string TypeDesignatingPropertyName => nameof(WorkerPool.WorkerPoolType);
        protected override IDictionary<string, Type> DerivedTypeMappings => mappings;
    }
}
