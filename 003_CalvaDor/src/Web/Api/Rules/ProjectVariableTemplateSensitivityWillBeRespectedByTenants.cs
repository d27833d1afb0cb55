/*
 * Before a project is stored, compares its variable templates with the stored copy and has tenant
 * project variables adjusted to match each template's sensitivity setting.
 */
using Nevermore;
using CalvaDor.Web.Api.Components;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Api.Rules
{
    public class ProjectVariableTemplateSensitivityWillBeRespectedByTenants : PersistenceRule<Project, ProjectResource>
    {
        public IRelationalTransaction Transaction { get; set; }
        public override string Description => "Update tenant project variables when template sensitivity settings are changed";

        protected override void AfterMapBeforeStore(Project project, ProjectResource resource, ISpecialRuleContext context)
        {
            // Loads the currently stored project, which still holds the old templates because this
            // hook runs before the new version is stored.
            var databaseVersionOfProject = Transaction.LoadRequired<Project>(project.Id);
            var converter = new TenantVariableSensitivityConverter(Transaction);
            
            // Old templates are passed first and the new ones second.
            converter.EnsureVariablesHaveTheCorrectSensitivity(databaseVersionOfProject.Templates, project.Templates);
        }
    }
}
