/*
 * An Autofac module that registers the process template mappers, step converter, step expander,
 * version loader and license checker, so that handlers receive them through constructor injection.
 */
using Autofac;
using Octopus.Core.Model.ProcessTemplates.Updaters;
using Octopus.Core.Features.ProcessTemplates.Mapping;

namespace Octopus.Core.Features.ProcessTemplates;

public class ProcessTemplatesModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);

        // Both the plain and the Mapping-qualified creator names are registered. Where they name
        // the same service, the later registration becomes Autofac's default.
        builder.RegisterType<CreateProcessTemplateResourceFromProcessTemplate>().As<ICreateProcessTemplateResourceFromProcessTemplate>();
        builder.RegisterType<CreateProcessTemplateVersionResourceFromProcessTemplateVersion>().As<ICreateProcessTemplateVersionResourceFromProcessTemplateVersion>();
        builder.RegisterType<Mapping.CreateProcessTemplateResourceFromProcessTemplate>().As<Mapping.ICreateProcessTemplateResourceFromProcessTemplate>();
        builder.RegisterType<Mapping.CreateProcessTemplateVersionResourceFromProcessTemplateVersion>().As<Mapping.ICreateProcessTemplateVersionResourceFromProcessTemplateVersion>();
        // The converter and the license checker are registered as their own concrete types,
        // matching how ModifyProcessTemplateCommandHandler takes them.
        builder.RegisterType<ProcessTemplateProcessStepConverter>().AsSelf();
        builder.RegisterType<ProcessTemplateStepExpander>().As<IProcessTemplateStepExpander>();
        builder.RegisterType<ProcessTemplateVersionLoader>().As<IProcessTemplateVersionLoader>();
        builder.RegisterType<ProcessTemplatesLicenseChecker>();
    }
}
