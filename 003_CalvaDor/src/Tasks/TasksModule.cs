/*
 * Registers the task machinery with Autofac: every type in this assembly marked with
 * ActivityAttribute, an activity resolver and runspace per lifetime scope, and a single TaskRunner
 * and TaskQueue. ConfigureTaskRunner maps each task name to a factory that builds the start
 * message for that task's controller activity.
 */
using System;
using System.Linq;
using Autofac;
using CalvaDor.Tasks.Backup;
using CalvaDor.Tasks.Health;
using CalvaDor.Tasks.Retention;
using CalvaDor.Tasks.TestEmail;
using CalvaDor.Tasks.Upgrades;
using CalvaDor.Tasks.Deploy;
using Octopus.Shared.Activities;

namespace CalvaDor.Tasks
{
    public class TasksModule : Module
    {
        /// <summary>
        /// Load does not read this property, so setting it has no effect on the registrations.
        /// </summary>
        [Obsolete]
        public int ExecutionThreads { get; set; }

        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterAssemblyTypes(typeof(TasksModule).Assembly).Where(t => t.GetCustomAttributes(typeof(ActivityAttribute), true).Any()).AsSelf();
            builder.Register(c =>
                {
                    // The resolver uses the scope it was resolved from and maps the activities
                    // found in this assembly.
                    var resolver = new AutofacActivityResolver(c.Resolve<ILifetimeScope>());
                    resolver.Map(typeof (TasksModule).Assembly);
                    return resolver;
                })
                .As<IActivityResolver>()
                .InstancePerLifetimeScope();

            builder.RegisterType<ActivityRunspace>().As<IActivityRunspace>().InstancePerLifetimeScope();

            // Registered both as TaskRunner and as its interfaces, so every one of them resolves
            // to the same single instance.
            builder.Register(ConfigureTaskRunner)
                .As<TaskRunner>()
                .AsImplementedInterfaces()
                .SingleInstance();

            // Resolving TaskQueue as itself or as ITaskQueue yields the same instance, and its
            // runner is the singleton TaskRunner.
            builder.RegisterType<TaskQueue>()
                .AsSelf()
                .AsImplementedInterfaces()
                .SingleInstance();
        }

        private static TaskRunner ConfigureTaskRunner(Autofac.IComponentContext container)
        {
            var runner = new TaskRunner(container.Resolve<ILifetimeScope>(), container.Resolve<log4net.ILog>(), container.Resolve<Core.Persistance.IUnitOfWorkFactory>());
            // Health, Retention, Backup and Upgrade messages get fixed display names, while Deploy
            // and TestEmail copy the queued task's Name.
            runner.RegisterTask("Health", t => new HealthControllerActivity.Message { Name = "Check Tentacle health" });
            runner.RegisterTask("Retention", t => new RetentionControllerActivity.Message { Name = "Apply retention policies" });
            runner.RegisterTask("Backup", t => new BackupControllerActivity.Message { Name = "Backup" });
            runner.RegisterTask("Upgrade", t => new UpgradeControllerActivity.Message { Name = "Upgrade Tentacles" });
            runner.RegisterTask("Deploy", t => new DeploymentControllerActivity.Message { Name = t.Name });
            runner.RegisterTask("TestEmail", t => new TestEmailControllerActivity.Message { Name = t.Name });

            return runner;
        }
    }
}
