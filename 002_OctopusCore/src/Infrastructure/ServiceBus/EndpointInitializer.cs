/*
 * Starts, stops and tracks NServiceBus endpoints, each inside its own child Autofac lifetime
 * scope. Only endpoints enabled at construction are considered. Start launches those the
 * service-mode register allows, registers them with the endpoint selector, and records each one in
 * endpointStates under its class name. StartEndpoint and StopEndpoint restart or halt a single
 * recorded endpoint under a one-permit semaphore, and Stop and DisposeAsync halt all of them. An
 * endpoint skipped by Start never gets a state entry, so a later StartEndpoint call for it fails
 * as not found.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Microsoft.Extensions.DependencyInjection;
using NServiceBus;
using Octopus.Core.Extensions;
using Octopus.Diagnostics;
using Octopus.Diagnostics.OpenTelemetry;
using Serilog;

namespace Octopus.Core.Infrastructure.ServiceBus;

public class EndpointInitializer(
    ILifetimeScope lifetimeScope,
    IEnumerable<IConfiguredEndpoint> endpoints,
    INsbEndpointServiceModeRegister nsbEndpointServiceModeRegister,
    INsbEndpointSelector nsbEndpointSelector,
    ILogger logger) : IAsyncDisposable, IEndpointInitializer
{
    /// <summary>
    /// Enabled endpoints are filtered once at construction; later changes to IsEnabled have no
    /// effect.
    /// </summary>
    readonly IConfiguredEndpoint[] endpoints = endpoints.Where(e => e.IsEnabled).ToArray();
    /// <summary>
    /// Running instances and scopes are kept in these lists alongside endpointStates, and each
    /// start or stop path updates both.
    /// </summary>
    readonly List<IEndpointInstance> endpointInstances = new();
    readonly List<ILifetimeScope> scopes = new();
    /// <summary>
    /// Keyed by the endpoint's class name, which is the name callers pass to StartEndpoint,
    /// StopEndpoint and GetEndpointStatus. An entry remains after a stop, with IsRunning false, so
    /// the endpoint can be restarted.
    /// </summary>
    readonly ConcurrentDictionary<string, EndpointState> endpointStates = new();
    /// <summary>
    /// Serializes Stop, StartEndpoint and StopEndpoint. Start and the status getters do not take
    /// it.
    /// </summary>
    readonly SemaphoreSlim endpointLock = new(1, 1);
    /// <summary>
    /// Saved by Start so that endpoints restarted through StartEndpoint get the same extra
    /// container modules.
    /// </summary>
    IReadOnlyCollection<Module> additionalModules = [];
    
    public async Task Start(CancellationToken cancellationToken)
    {
        // Full start: no extra modules, with all endpoints eligible as the register decides for
        // ServiceMode.Full.
        await Start([], ServiceMode.Full, cancellationToken);
    }
    
    public async Task Start(IReadOnlyCollection<Module> additionalModulesArgs, ServiceMode serviceMode, CancellationToken cancellationToken)
    {
        using var activity = ActivitySources.Startup.StartActivity("EndpointInitializer.Start");
        
        // With no enabled endpoints, Start returns before storing the modules.
        if (endpoints.Length == 0)
        {
            return;
        }

        additionalModules = additionalModulesArgs;
        
        foreach (var endpoint in endpoints)
        {
            // Endpoints not allowed in this service mode get no scope, no instance and no state
            // entry.
            if (!nsbEndpointServiceModeRegister.ShouldEndpointStartInServiceMode(serviceMode, endpoint))
            {
                continue;
            }
            
            // The class name serves as both the scope tag and the state key; a second endpoint
            // with the same class name would overwrite the first entry.
            var endpointName = endpoint.GetType().Name;
            var scope = SetupScope(endpointName, endpoint);
            var serviceProvider = scope.Resolve<IServiceProvider>();
            // The endpoint is started with its own scope's provider, so it resolves services
            // registered by ConfigureContainer and the extra modules.
            var endpointInstance = await endpoint.Start(serviceProvider, cancellationToken).ConfigureAwait(false);
            nsbEndpointSelector.RegisterStartedEndpoint(endpoint);
            scopes.Add(scope);
            endpointInstances.Add(endpointInstance);
            endpointStates[endpointName] = new EndpointState { ConfiguredEndpoint = endpoint, EndpointInstance = endpointInstance, LifetimeScope = scope, IsRunning = true };
        }
    }

    private ILifetimeScope SetupScope(string endpointName, IConfiguredEndpoint endpoint)
    {
        // Registrations made in this callback exist only in the child scope, so disposing the
        // scope releases everything the endpoint resolved from it.
        var scope = lifetimeScope.BeginLifetimeScope(endpointName, cb =>
        {
            endpoint.ConfigureContainer(cb);
            foreach (var module in additionalModules)
            {
                cb.RegisterModule(module);
            }
        });
        return scope;
    }

    public async Task Stop(CancellationToken cancellationToken)
    {
        await endpointLock.WaitAsync(cancellationToken);
        try
        {
            using var activity = ActivitySources.Startup.StartActivity("EndpointInitializer.Stop");
            logger.Information("Shutting down NServiceBus endpoints");
            // Entries already stopped have null instance and scope and are only reset. For running
            // ones, the instance is stopped before the scope it resolves services from is
            // disposed.
            foreach (var (endpointName,state) in endpointStates)
            {
                if (state.EndpointInstance is not null)
                {
                    logger.Information("Stopping endpoint {EndpointName} during shutdown", endpointName);
                    await state.EndpointInstance.Stop(cancellationToken).ConfigureAwait(false);
                    nsbEndpointSelector.DeregisterStartedEndpoint(state.ConfiguredEndpoint);
                }
                
                if (state.LifetimeScope is not null)
                {
                    await state.LifetimeScope.DisposeAsync().ConfigureAwait(false);
                }

                state.EndpointInstance = null;
                state.LifetimeScope = null;
                state.IsRunning = false;
            }

            // All endpoints are now stopped, so both tracking lists are emptied.
            endpointInstances.Clear();
            scopes.Clear();
        }
        finally
        {
            endpointLock.Release();
        }
    }
    
    public async Task<EndpointStatus> StartEndpoint(string endpointName, CancellationToken cancellationToken)
    {
        await endpointLock.WaitAsync(cancellationToken);
        try
        {
            // Already-running endpoints return their status with a warning instead of starting
            // twice.
            if (endpointStates.TryGetValue(endpointName, out var state))
            {
                if (state.IsRunning)
                {
                    logger.Warning("Endpoint {EndpointName} is already running", endpointName);
                    return new EndpointStatus(endpointName, state.IsRunning);
                }
                
                logger.Information("Starting endpoint {EndpointName}", endpointName);
                
                // Called before each restart, followed by a new child scope, because the previous
                // scope was disposed when the endpoint stopped.
                state.ConfiguredEndpoint.RecreateEndpointConfiguration();
                // Create a new scope for the restarted endpoint
                var scope = SetupScope(endpointName, state.ConfiguredEndpoint);
                var serviceProvider = scope.Resolve<IServiceProvider>();
                
                // Start the endpoint
                var instance = await state.ConfiguredEndpoint.Start(serviceProvider, cancellationToken).ConfigureAwait(false);
                nsbEndpointSelector.RegisterStartedEndpoint(state.ConfiguredEndpoint);
                
                // Update state
                state.EndpointInstance = instance;
                state.LifetimeScope = scope;
                state.IsRunning = true;
                endpointInstances.Add(instance);
                scopes.Add(scope);
                
                logger.Information("Endpoint {EndpointName} started successfully", endpointName);
                return new EndpointStatus(endpointName, state.IsRunning);
            }
            
            // Names never recorded by Start throw; the catch below logs this case too before
            // rethrowing.
            throw new InvalidOperationException($"Endpoint {endpointName} not found");
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Failed to start endpoint {EndpointName}", endpointName);
            throw;
        }
        finally
        {
            endpointLock.Release();
        }
    }
    
    public async Task<EndpointStatus> StopEndpoint(string endpointName, CancellationToken cancellationToken)
    {
        await endpointLock.WaitAsync(cancellationToken);
        try
        {
            if (endpointStates.TryGetValue(endpointName, out var state))
            {
                // Stopping an endpoint that is already stopped is a no-op that returns its current
                // status.
                if (!state.IsRunning)
                {
                    logger.Warning("Endpoint {EndpointName} is already stopped", endpointName);
                    return new EndpointStatus(endpointName, state.IsRunning);
                }
                
                logger.Information("Stopping endpoint {EndpointName}", endpointName);
                
                // Stop the endpoint instance
                if (state.EndpointInstance is not null)
                {
                    await state.EndpointInstance.Stop(cancellationToken).ConfigureAwait(false);
                    nsbEndpointSelector.DeregisterStartedEndpoint(state.ConfiguredEndpoint);
                    // The instance and scope are removed by reference, so only this endpoint's
                    // entries leave the lists.
                    endpointInstances.Remove(state.EndpointInstance);
                }
                
                // Dispose the scope
                if (state.LifetimeScope is not null)
                {
                    await state.LifetimeScope.DisposeAsync().ConfigureAwait(false);
                    scopes.Remove(state.LifetimeScope);
                }
                
                // Clear state
                state.EndpointInstance = null;
                state.LifetimeScope = null;
                state.IsRunning = false;
                
                logger.Information("Endpoint {EndpointName} stopped successfully", endpointName);
                return new EndpointStatus(endpointName, state.IsRunning);
            }
            
            throw new InvalidOperationException($"Endpoint {endpointName} not found");
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Failed to stop endpoint {EndpointName}", endpointName);
            throw;
        }
        finally
        {
            endpointLock.Release();
        }
    }
    
    /// <summary>
    /// Reads without the lock, so during a concurrent start or stop it may report the state from
    /// before the change.
    /// </summary>
    public EndpointStatus GetEndpointStatus(string endpointName)
    {
        if (endpointStates.TryGetValue(endpointName, out var state))
        {
            return new EndpointStatus(endpointName, state.IsRunning);
        }
        
        throw new InvalidOperationException($"Endpoint {endpointName} not found");
    }
    
    public List<EndpointStatus> GetAllEndpointStatuses()
    {
        var statuses = new List<EndpointStatus>();
        // Enumerating a ConcurrentDictionary is allowed during concurrent writes; the result is a
        // snapshot that may miss in-flight changes.
        foreach (var (endpointName, state) in endpointStates)
        {
            statuses.Add(new EndpointStatus(endpointName, state.IsRunning));
        }

        return statuses;
    }
    
    public async ValueTask DisposeAsync()
    {
        logger.Information("Disposing EndpointInitializer");

        // Stops everything first, then disposes the semaphore; after that, any call that waits on
        // the lock throws ObjectDisposedException.
        await Stop(CancellationToken.None);
        endpointLock.Dispose();
    }
    
    /// <summary>
    /// Mutable per-endpoint record. After any stop, EndpointInstance and LifetimeScope are null and
    /// IsRunning is false; a start sets all three together.
    /// </summary>
    private class EndpointState
    {
        public IConfiguredEndpoint ConfiguredEndpoint { get; set; } = null!;
        public IEndpointInstance? EndpointInstance { get; set; }
        public ILifetimeScope? LifetimeScope { get; set; }
        public bool IsRunning { get; set; }
    }
}
