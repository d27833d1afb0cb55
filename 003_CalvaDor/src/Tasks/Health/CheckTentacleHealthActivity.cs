/*
 * Checks one machine endpoint by calling CheckHealth through the client broker. The outcome is
 * recorded on the message itself, as a TentacleHealth result and a Name prefixed with Success or
 * Failed. Any exception is caught, logged and stored in the result instead of failing the
 * activity, so one unreachable machine does not stop a batch of checks.
 */
using System;
using Octopus.Core.Model;
using CalvaDor.Proxies;
using Octopus.Shared.Activities;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.Tasks.Health
{
    public class CheckTentacleHealthActivity : Activity<CheckTentacleHealthActivity.Message>
    {
        private readonly IClientBroker<IHealthService> healthServiceBroker;

        public CheckTentacleHealthActivity(IClientBroker<IHealthService> healthServiceBroker)
        {
            this.healthServiceBroker = healthServiceBroker;
        }

        public class Message : ActivityMessage
        {
            public MachineEndpoint MachineToCheck { get; set; }
            public TentacleHealth Result { get; set; }
        }

        public override System.Threading.Tasks.Task Execute(Message message)
        {
            return StartNew(() =>
            {
                try
                {
                    var health = healthServiceBroker.Call(message.MachineToCheck, x => x.CheckHealth());
                    Log.Info("Health check successful. Running version: " + health.Version);
                    // Reached only when health is non-null, since a null health would throw at
                    // health.Version and land in the catch. Each result therefore holds either
                    // health or an error.
                    message.Result = new TentacleHealth(message.MachineToCheck.Uri, health, null);
                    message.Name = "Success: " + message.MachineToCheck;
                }
                catch (Exception ex)
                {
                    // The error result keeps the URI, so LogSummaryActivity can still report which
                    // machine was offline.
                    message.Name = "Failed: " + message.MachineToCheck;
                    Log.Error(ex);
                    message.Result = new TentacleHealth(message.MachineToCheck.Uri, null, ex);
                }
            });
        }
    }
}
