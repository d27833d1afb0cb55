/*
 * Masks sensitive values in activity log entries before passing each entry to the next processor
 * in a chain. The static method stores the sensitive values for an activity log id. Initialize
 * loads them into the mask, and Process then rewrites each entry's message and detail. Masking
 * applies only after Initialize has run, because in this class only Initialize feeds values to the
 * mask.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Logging;
using Octopus.Core.RelationalStorage;
using Octopus.Shared.Security.Masking;

namespace CalvaDor.Orchestration.Logging.Processors
{
    public class MaskSensitiveValues : ILogEntryProcessor, IDisposable
    {
        private readonly string id;
        readonly SensitiveDataMask mask = new SensitiveDataMask();
        readonly ILogEntryProcessor next;

        public MaskSensitiveValues(string id, ILogEntryProcessor next)
        {
            this.id = id;
            this.next = next;
        }

        /// <summary>
        /// Returns this so construction and initialization can be chained. If no log record exists,
        /// or it has no values, the mask is left unchanged.
        /// </summary>
        public MaskSensitiveValues Initialize(IRelationalStore store)
        {
            using (var tx = store.BeginTransaction())
            {
                var masked = tx.Load<ActivityLog>(id);
                if (masked != null && masked.SensitiveValues.Any())
                {
                    mask.MaskInstancesOf(masked.SensitiveValues);
                }
            }

            return this;
        }

        public void Process(string correlationId, ActivityLogEntry entry)
        {
            entry.MessageText = mask.ApplyTo(entry.MessageText);
            entry.Detail = mask.ApplyTo(entry.Detail);

            // A null next ends the chain, and the entry is still masked in place.
            if (next != null) next.Process(correlationId, entry);
        }

        public static void ConfigureSensitiveValuesForActivityLog(IRelationalStore store, string id, IList<string> sensitiveValues)
        {
            using (var tx = store.BeginTransaction())
            {
                var masked = tx.Load<ActivityLog>(id);
                // Creates the record on first use and updates it otherwise; both paths commit in
                // one transaction.
                if (masked == null)
                {
                    masked = new ActivityLog(id);
                    masked.Mask(sensitiveValues);
                    tx.Insert(masked, id);
                }
                else
                {
                    masked.Mask(sensitiveValues);
                    tx.Update(masked);
                }

                tx.Commit();
            }
        }

        public void Dispose()
        {
            if (next != null) next.Dispose();
        }
    }
}
