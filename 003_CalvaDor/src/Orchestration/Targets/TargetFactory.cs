/*
 * Picks the target implementation for a machine by asking each registered strategy, in enumeration
 * order, whether it supports the machine's endpoint; the first strategy that does creates the
 * target.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Model.Machines;

namespace CalvaDor.Orchestration.Targets
{
    public class TargetFactory : ITargetFactory
    {
        readonly IEnumerable<ITargetFactoryStrategy> factoryStrategies;

        public TargetFactory(IEnumerable<ITargetFactoryStrategy> factoryStrategies)
        {
            this.factoryStrategies = factoryStrategies;
        }

        public ITarget CreateTarget(Machine machine)
        {
            foreach (var strategy in factoryStrategies)
            {
                if (strategy.Supports(machine.Endpoint))
                {
                    return strategy.CreateTarget(machine.Endpoint, machine);
                }
            }

            // Reached when no strategy supports the endpoint, which includes the case where no
            // strategies are registered.
            throw new NotImplementedException($"The endpoint type {machine.Endpoint.DeploymentTargetType} is not currently supported.");
        }
    }
}
