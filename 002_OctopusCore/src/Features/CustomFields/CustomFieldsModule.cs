/*
 * Registers CustomFieldValueUsageService with Autofac so the container can resolve it as
 * ICustomFieldValueUsageService.
 */
using Autofac;
using Module = Autofac.Module;

namespace Octopus.Core.Features.CustomFields;

public class CustomFieldsModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);

        builder.RegisterType<CustomFieldValueUsageService>().As<ICustomFieldValueUsageService>();
    }
}
