/*
 * Regenerates the project's slug from its name on every save, just before storing. It passes a
 * check that treats a slug as taken only when a different project already holds it.
 */
using Nevermore;
using Octopus.Core.Model.Projects;
using Octopus.Core.Util;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class SlugWillBeUpdatedRule : PersistenceRule<Project, object>
    {
        public Nevermore.IRelationalTransaction Transaction { get; set; }
        /// <summary>
        /// A null description.
        /// </summary>
        public override string Description => null;

        protected override void AfterMapBeforeStore(Project project, object resource, ISpecialRuleContext context)
        {
            project.Slug = SlugGenerator.GenerateSlug(project.Name, IsSlugInUse);

            bool IsSlugInUse(string slug)
            {
                var projectWithSlug = Transaction.Query<Project>().Where("[Slug] = @slug")
                    .Parameter("slug", slug)
                    .First();

                // The project's own stored slug does not count as in use, so saving it unchanged
                // can keep the same slug.
                return projectWithSlug != null && projectWithSlug.Id != project.Id;
            }
        }
    }
}
