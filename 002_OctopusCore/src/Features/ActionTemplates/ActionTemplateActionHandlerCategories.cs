/*
 * Defines three shared action handler categories, for process templates, library step templates
 * and community steps, each built from a key, a display name and a number, as static readonly
 * fields.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

namespace Octopus.Core.Features.ActionTemplates
{
    public static class ActionTemplateActionHandlerCategories
    {
        public static readonly ActionHandlerCategory ProcessTemplateActionHandlerCategory = new ActionHandlerCategory("ProcessTemplate", "Process Templates", 150);
        public static readonly ActionHandlerCategory StepTemplateActionHandlerCategory = new ActionHandlerCategory("StepTemplate", "Library Step Templates", 8000);
        public static readonly ActionHandlerCategory CommunityActionHandlerCategory = new ActionHandlerCategory("Community", "Community Steps", 9100);
    }
}
