/*
 * Registers the retention activities with Autofac and declares the interface for an activity that
 * carries a retention policy and its target projects.
 */
using System.Collections.Generic;
using Autofac;
using Octopus.Core.Model;
using Octopus.Shared.Activities;

namespace CalvaDor.Tasks.Retention
{
    public class RetentionModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            // Resolvable only by the key "Retention" as IActivity, with a fresh instance on every
            // resolution.
            builder.RegisterType<RetentionControllerActivity>().Named<IActivity>("Retention").InstancePerDependency();
            // Exposed as its own type and every interface it implements, with Autofac's default
            // lifetime.
            builder.RegisterType<ApplyRetentionPolicyActivity>().AsSelf().AsImplementedInterfaces();
        }
    }

    public interface IApplyRetentionPolicyActivity : IActivity
    {
        string Name { get; set; }
        RetentionPolicy Policy { get; set; }
        IList<Project> Projects { get; set; }
    }
}
