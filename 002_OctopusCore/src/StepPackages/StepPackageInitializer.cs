/*
 * Loads step packages once per initializer instance. The first Initialize call registers the
 * available packages, acquires packages from the local source, and registers a second time only
 * when acquisition returned something. A one-slot semaphore combined with the flag, checked both
 * before and after waiting, makes concurrent callers wait for the first load instead of repeating
 * it. If loading throws, the flag stays false, the semaphore is still released, and a later call
 * tries again.
 */
using Autofac.Features.OwnedInstances;
using Octopus.Diagnostics.OpenTelemetry;

namespace Octopus.Core.StepPackages;

public class StepPackageInitializer : IStepPackageInitializer
{
    readonly ILocalStepPackageSource localStepPackageSource;
    readonly Func<Owned<IStepPackageRegistrar>> stepPackageRegistrarFactory;
    readonly Func<Owned<IStepPackageAcquirer>> stepPackageAcquirerFactory;
    readonly SemaphoreSlim semaphore = new(1, 1);

    bool initialized;

    public StepPackageInitializer(ILocalStepPackageSource localStepPackageSource,
        Func<Owned<IStepPackageRegistrar>> stepPackageRegistrarFactory,
        Func<Owned<IStepPackageAcquirer>> stepPackageAcquirerFactory)
    {
        this.localStepPackageSource = localStepPackageSource;
        this.stepPackageRegistrarFactory = stepPackageRegistrarFactory;
        this.stepPackageAcquirerFactory = stepPackageAcquirerFactory;
    }

    public async Task Initialize(CancellationToken token)
    {
        using var activity = ActivitySources.Startup.StartActivity("StepPackageInitializer.Initialize");
        if (initialized)
            return;

        await semaphore.WaitAsync(token);
        try
        {
            if (initialized)
                return;

            await LoadStepPackages(token);

            initialized = true;
        }
        finally
        {
            semaphore.Release();
        }
    }

    async Task LoadStepPackages(CancellationToken cancellationToken)
    {
        // The registrar and acquirer are owned instances disposed when the method exits. The same
        // registrar is reused for the second registration so that newly acquired packages are
        // registered too.
        using var registrar = stepPackageRegistrarFactory();
        await registrar.Value.RegisterStepPackages(cancellationToken);

        using var acquirer = stepPackageAcquirerFactory();
        var acquiredStepPackages = await acquirer.Value.AcquireStepPackages(localStepPackageSource, cancellationToken);
        if (acquiredStepPackages.Any())
        {
            await registrar.Value.RegisterStepPackages(cancellationToken);
        }
    }
}
