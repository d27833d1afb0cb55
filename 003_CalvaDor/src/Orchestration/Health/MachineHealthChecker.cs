/*
 * Runs a health check against one machine as a persistent actor and answers with a
 * HealthCheckDoneReply. A StartTentacleHealthCheckRequest stores the machine in Data. It then
 * takes one of three paths: it fails at once for a legacy polling machine with no SQUID, sends a
 * handshake when no SQUID is known, or sends a health report request straight to the known SQUID.
 * A handshake reply saves the returned SQUID on the Machine document and sends the health report
 * request under the same supervised operation. The health report reply logs the version and free
 * disk space, then succeeds. A failure in either operation goes to MachineHealthCheckFailed, which
 * still replies with the recorded state.
 */
using System.ComponentModel;
using Octopus.Platform.Deployment.Logging;
using Octopus.Platform.Deployment.Messages.Health;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Model;
using Octopus.Platform.Util;
using CalvaDor.Communications.Handshaking;
using Pipefish;
using Pipefish.Errors;
using Pipefish.Messages;
using Pipefish.Supervision;
using Pipefish.Transport;
using Raven.Client;

namespace CalvaDor.Orchestration.Health
{
    [Description("Machine Health Check")]
    public class MachineHealthChecker : PersistentActor<MachineHealthCheckerState>, ICreatedBy<StartTentacleHealthCheckRequest>,
        IReceive<StartTentacleHealthCheckRequest>,
        IReceive<PassiveTentacleHandshakeReply>,
        IReceive<TentacleReportHealthReply>
    {
        /// <summary>
        /// Operation names registered in the constructor; both route item failures to
        /// MachineHealthCheckFailed.
        /// </summary>
        const string MachineHealthCheck = "Machine Health Check";
        const string MachineHandshake = "Machine Handshake";
        /// <summary>
        /// 5120 × 1024 × 1024 = 5,368,709,120 bytes; a drive reporting 4 GiB free (4,294,967,296
        /// bytes) is below it and is logged as a warning.
        /// </summary>
        const long FreeDiskSpaceThreshold = 5120L*1024*1024; // 5Gb
        readonly IDocumentStore store;
        readonly ISupervisedActivity supervised;

        public MachineHealthChecker(IDocumentStore store)
        {
            this.store = store;

            // Both operations share one failure handler, so a failure during the handshake or
            // during the health request ends in the same reply path.
            supervised = RegisterAspect<SupervisedActivity>(new SupervisedActivity(config =>
                                                                                       {
                                                                                           config.Operation(MachineHandshake).OnItemFailure(MachineHealthCheckFailed);
                                                                                           config.Operation(MachineHealthCheck).OnItemFailure(MachineHealthCheckFailed);
                                                                                       }
                                                               ));
        }

        public void Receive(StartTentacleHealthCheckRequest message)
        {
            // Data is replaced on every start request, so the actor tracks a single machine;
            // Data.Machine is the state that the later handlers read and update.
            Data = new MachineHealthCheckerState
                       {
                           MachineContactTimeout = message.Timeout,
                           Machine = new MachineHealthCheck(
                               message.MachineId,
                               message.Logger,
                               message.Squid,
                               message.Endpoint,
                               message.MachineDescription)
                       };

            // Start the health check command by sending the first message in the sequence
            var machine = Data.Machine;

            if (machine.Squid == null)
            {
                // A legacy polling machine without a SQUID has, per the error text, not yet
                // contacted the server, so it is reported Failed at once through Succeed and no
                // message is dispatched.
                if (message.CommunicationStyle == CommunicationStyle.TentaclePollingLegacy)
                {
                    machine.State = TentacleHealthCheckState.Failed;
                    machine.Error = $"{machine.Description} is an Active Tentacle that has no SQUID assigned and has not yet contacted the server.";
                    supervised.Activity.Error(machine.Logger, machine.Error);
                    supervised.Activity.Fatal(machine.Logger, "The machine cannot be checked; if connection problems continue, check the OctopusTentacle.log file on the problematic machine.");
                    supervised.Succeed(
                        new HealthCheckDoneReply(
                            machine.Squid,
                            machine.State,
                            machine.MachineName,
                            machine.RunningAs,
                            machine.Version,
                            machine.Error));
                    return;
                }

                supervised.Activity.InfoFormat(machine.Logger, "Sending handshake request to {0}...", machine.Description);
                // The handshake needs the host, port and thumbprint; a null port throws before
                // anything is dispatched.
                var handshakeRequest = new PassiveTentacleHandshakeRequest(machine.Logger, message.MachineUriHost, message.MachineUriPort ?? throw new System.Exception("message.MachineUriPort cannot be null"), message.MachineThumbprint);
                var dispatchedMessage = Dispatch(
                    handshakeRequest,
                    Data.MachineContactTimeout);
                // The dispatched message id is remembered on the machine and registered as the
                // item of the MachineHandshake operation.
                machine.ActivityId = dispatchedMessage.Id;
                supervised.BeginOperation(MachineHandshake, dispatchedMessage.Id);
            }
            else
            {
                supervised.Activity.InfoFormat(machine.Logger, "Sending health check request to {0} with SQUID {1}...", machine.Description, message.Squid);

                // With a known SQUID the handshake is skipped, and the health request goes to that
                // SQUID with durable delivery under the contact timeout.
                var dispatchedMessage = Dispatch(
                    message.Squid,
                    new TentacleReportHealthRequest(),
                    Data.MachineContactTimeout,
                    DeliveryMode.Durable,
                    true);
                machine.ActivityId = dispatchedMessage.Id;
                supervised.BeginOperation(MachineHealthCheck, dispatchedMessage.Id);
            }
        }

        public void Receive(PassiveTentacleHandshakeReply message)
        {
            supervised.Activity.Trace("Machine replied to handshake.");
            var machine = Data.Machine;
            supervised.Activity.InfoFormat(machine.Logger, "Handshake successful; persisting results and sending health check request...");
            // Record the SQUID
            using (var session = store.SafeOpenSession())
            {
                var machineModel = session.LoadRequired<Machine>(machine.Id);
                // The returned SQUID is saved on the Machine document before the in-memory copy is
                // updated and used as the destination of the health request.
                machineModel.Squid = message.Squid;
                session.SaveChanges();
            }
            machine.Squid = message.Squid;

            var dispatchedMessage = Dispatch(
                machine.Squid,
                new TentacleReportHealthRequest(),
                Data.MachineContactTimeout,
                DeliveryMode.Durable,
                true);
            machine.ActivityId = dispatchedMessage.Id;
            // The health request joins the running MachineHandshake operation instead of beginning
            // MachineHealthCheck, so its failure still reaches the shared handler.
            supervised.ExtendCurrentOperation(dispatchedMessage.Id);
        }

        public void Receive(TentacleReportHealthReply message)
        {
            supervised.Activity.Trace("Machine reported health.");
            var machine = Data.Machine;
            machine.State = TentacleHealthCheckState.Complete;
            machine.MachineName = message.MachineName;
            machine.RunningAs = message.RunningAs;
            machine.Version = message.Version;
            supervised.Activity.Info(machine.Logger, "Machine health check successful. Running version: " + message.Version + ".");
            supervised.Activity.Finished(machine.Logger);

            // A null or empty FreeDiskSpace map skips disk logging; each drive below the threshold
            // gets a warning and the rest an info line, and neither affects the result.
            if (message.FreeDiskSpace != null && message.FreeDiskSpace.Count > 0)
            {
                // Just log disk space warning messages
                foreach (var pair in message.FreeDiskSpace)
                {
                    var diskSpace = pair.Value.ToFileSizeString();
                    if (pair.Value < FreeDiskSpaceThreshold)
                    {
                        supervised.Activity.WarnFormat(machine.Logger, "Drive {0} on {1} only has {2} of available free space remaining", pair.Key, machine.MachineName, diskSpace);
                        continue;
                    }

                    supervised.Activity.InfoFormat(machine.Logger, "Drive {0} has {1} of available free space remaining", pair.Key, diskSpace);
                }
            }

            // Error is null because the check completed, and State is Complete as set above.
            supervised.SucceedWithInfo(
                new HealthCheckDoneReply(
                    machine.Squid,
                    machine.State,
                    machine.MachineName,
                    machine.RunningAs,
                    machine.Version,
                    null),
                "Tentacle health check done");
        }

        Intervention MachineHealthCheckFailed(System.Guid activityId, Error error)
        {
            supervised.Activity.Trace("Machine health health check failed.");
            var machine = Data.Machine;
            // Only a check still in Started state is marked Failed with the error message and
            // logged as fatal; any other state is sent on unchanged.
            if (machine.State == TentacleHealthCheckState.Started)
            {
                machine.State = TentacleHealthCheckState.Failed;
                machine.Error = error.Message;
                supervised.Activity.Fatal(machine.Logger, error.ToException());
            }

            var message = new HealthCheckDoneReply(
                machine.Squid,
                machine.State,
                machine.MachineName,
                machine.RunningAs,
                machine.Version,
                machine.Error);
            // The failure is answered through Succeed with the recorded state, and Handled is
            // returned, so the requester still receives a HealthCheckDoneReply.
            supervised.Succeed(message);

            return Intervention.Handled;
        }
    }
}
