/*
 * Declares a broker that runs a callback against a service at a machine endpoint, either
 * discarding it or returning its result.
 */
using System;
using Octopus.Core.Model;

namespace CalvaDor.Proxies
{
    public interface IClientBroker<out TService>
    {
        void CallOneWay(MachineEndpoint endpoint, Action<TService> callback);
        TResult Call<TResult>(MachineEndpoint endpoint, Func<TService, TResult> callback);
    }
}
