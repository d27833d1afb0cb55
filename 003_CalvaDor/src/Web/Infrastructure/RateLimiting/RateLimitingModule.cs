/*
 * Registers every rate-limiting bucket and the concurrency bounds with Autofac, reading the bounds
 * from environment variables.
 */
using System.Linq;
using Autofac;
using Octopus.Core.Infrastructure.AssemblyScanning;
using CalvaDor.Web.Infrastructure.RateLimiting.Buckets;
using Octopus.Shared.Configuration.EnvironmentVariableMappings;

namespace CalvaDor.Web.Infrastructure.RateLimiting
{
    public class RateLimitingModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
            // Every non-abstract scanned type assignable to IRateLimitingBucket becomes one
            // instance per root scope, so all requests share the same semaphores.
            builder.RegisterTypes(AppDomainScanner.NonAbstractOctopusTypes.Where(t => t.IsAssignableTo<IRateLimitingBucket>()).ToArray())
                .As<IRateLimitingBucket>().InstancePerRootLifetimeScope();
            builder.Register(c =>
                {
                    var environmentVariableReader = c.Resolve<IEnvironmentVariableReader>();
                    // Missing variables default to 32 and int.MaxValue; a set but non-numeric
                    // value makes int.Parse throw FormatException when the configuration is first
                    // resolved.
                    var minimumConcurrentRequests =
                        int.Parse(environmentVariableReader.Get("OCTOPUS__RateLimiting__MinimumConcurrentRequests") ?? "32");
                    var maximumConcurrentRequests =
                        int.Parse(environmentVariableReader.Get("OCTOPUS__RateLimiting__MaximumConcurrentRequests") ??
                                  $"{int.MaxValue}");
                    return new RateLimitingConfiguration(minimumConcurrentRequests, maximumConcurrentRequests);
                })
                .As<IRateLimitingConfiguration>()
                .InstancePerRootLifetimeScope();
        }
    }
}
