/*
 * Registers master key actions with Autofac. Every non-abstract scanned type implementing
 * IMasterKeyAction is exposed as IMasterKeyAction, except ScrubPiiAction, which is registered only
 * as itself and so can be resolved only by its own type.
 */
using System.Linq;
using Autofac;
using Octopus.Core.Features.MasterKey.Actions;
using Octopus.Core.Infrastructure.AssemblyScanning;
using CalvaDor.Extensibility.MasterKey;

namespace Octopus.Core.Features.MasterKey
{
    public class MasterKeyModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
            builder.RegisterTypes(AppDomainScanner.NonAbstractOctopusTypes.Where(t => t.IsAssignableTo<IMasterKeyAction>() && t != typeof(ScrubPiiAction)).ToArray())
                .As<IMasterKeyAction>()
                .InstancePerDependency();

            builder.RegisterType<ScrubPiiAction>()
                .AsSelf()
                .InstancePerDependency();
        }
    }
}
