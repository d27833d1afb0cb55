/*
 * Registers a scheduling adapter for a scheduled task type in an Autofac container, exposing it as
 * IRunOnASchedule.
 */
using Autofac;


namespace CalvaDor.Schedules
{
    public static class ScheduleRegistrationExtensions
    {
        public static void RegisterScheduleAdapter<TScheduledTask>(
            this ContainerBuilder builder) where TScheduledTask : IScheduledTask
        {
            builder.RegisterType<RunOnAScheduleAdapter<TScheduledTask>>()
                   .As<IRunOnASchedule>();
        }
    }
}
