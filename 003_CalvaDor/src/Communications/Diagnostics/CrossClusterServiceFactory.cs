/*
 * Exposes only the communication log service to the cross-cluster runtime, passing service
 * creation and the registered type list straight to an inner DelegateServiceFactory.
 */
using System.Collections.Generic;
using Halibut.ServiceModel;

namespace CalvaDor.Communications.Diagnostics;

public class CrossClusterServiceFactory : IServiceFactory
{
    private readonly DelegateServiceFactory serviceFactory;

    public CrossClusterServiceFactory(IAsyncCommunicationLogService communicationLogService)
    {
        serviceFactory = new DelegateServiceFactory();
        // Every request is served by the single injected instance.
        serviceFactory.Register<ICommunicationLogService, IAsyncCommunicationLogService>(() => communicationLogService);
    }

    public IServiceLease CreateService(string serviceName)
        => serviceFactory.CreateService(serviceName);

    public IReadOnlyList<System.Type> RegisteredServiceTypes => serviceFactory.RegisteredServiceTypes;
}
