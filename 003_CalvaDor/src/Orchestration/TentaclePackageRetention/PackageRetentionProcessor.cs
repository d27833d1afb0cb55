/*
 * Fans retention tokens out to the machines that own them, one supervised child message per
 * machine. The command's entries are grouped by machine id, ignoring case, and the matching
 * machine documents are loaded in a single call. Each machine that exists gets a Tentacle command
 * carrying its tokens. The dispatched message ids are then tracked as one operation. The
 * completion callback registered in the constructor raises the finished event once that operation
 * completes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Octopus.Platform.Deployment;
using Octopus.Platform.Deployment.Logging;
using Octopus.Platform.Deployment.Messages.TentaclePackageRetention;
using Octopus.Platform.Documents.Model.Environments;
using Pipefish;
using System.ComponentModel;
using Raven.Client;


namespace CalvaDor.Orchestration.TentaclePackageRetention
{
    [Description("Package Retention Processor")]
    public class PackageRetentionProcessor : PersistentActor<NoState>,
        ICreatedByAsync<PerformRetentionProcessingCommand>,
        IReceiveAsync<PerformRetentionProcessingCommand>
    {
        const string ApplyOnTentacles = "Apply on Tentacles";
        private readonly IDocumentStore store;
        readonly ISupervisedActivity supervised;

        public PackageRetentionProcessor(IDocumentStore store)
        {
            this.store = store;
            // The callback reads the supervised field, which is assigned before any operation can
            // begin, so the lambda sees the registered aspect.
            supervised = RegisterAspect(new SupervisedActivity(config =>
            {
                config.Operation(ApplyOnTentacles)
                    .OnCompletion(() => supervised.Succeed(new RetentionProcessingCompleteEvent()));
            }));
        }

        async public Task ReceiveAsync(PerformRetentionProcessingCommand message)
        {
            // Entries with ids "Machines-1" and "machines-1" fall into one group, and their token
            // lists are concatenated into one sequence.
            var tokensByMachine = message.RetentionProcessing
                .GroupBy(r => r.MachineId, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key,
                    g => g.SelectMany(r => r.RetentionTokens), StringComparer.OrdinalIgnoreCase);

            var messages = new List<Guid>();

            using (var session = store.SafeOpenAsyncSession())
            {
                // The returned array follows the key order and holds null for any id with no
                // stored machine document, which the loop skips.
                Machine[] machines = await session.LoadAsync<Machine>(tokensByMachine.Keys);

                foreach (var machine in machines)
                {
                    if (machine == null)
                        continue;

                    // The dictionary ignores case, so the stored id matches even if the command
                    // used different casing.
                    IEnumerable<string> retentionTokens = tokensByMachine[machine.Id];

                    TentaclePerformRetentionProcessingCommand machineMessage =
                        new TentaclePerformRetentionProcessingCommand(supervised.Activity.CreateChild(machine.Name),
                            retentionTokens.ToList());

                    messages.Add(Dispatch(machine.Squid, machineMessage).Id);
                }
            }

            // Every dispatched id joins one operation, so completion waits for all machines that
            // were messaged.
            supervised.BeginOperation(ApplyOnTentacles, messages);
        }
    }
}
