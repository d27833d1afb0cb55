/*
 * Looks up one release by project id and a version string taken from the route, and returns it as
 * release JSON. A blank version gets the parameter's bad-request response before any query runs.
 * Spaces in the version are turned back into plus signs before the database query. When no release
 * matches, it loads the project only to put its name into the not-found error.
 */
using Nancy;
using Nevermore;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using Octopus.Data;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class ReleaseByProjectAndVersionResponder : CustomActionWithIdResponder<ReleaseByProjectAndVersionResponder>
    {
        readonly IRelationalTransaction transaction;

        public ReleaseByProjectAndVersionResponder(IRelationalTransaction transaction)
        {
            this.transaction = transaction;
        }

        protected override Permission ActionLevelPermission => Permission.None;

        /// <summary>
        /// Marked required; the literal is only the registered default and is never used as a real
        /// version.
        /// </summary>
        static readonly ParameterProperty<string> versionParameter = RegisterParameter<string>("version", "ERROR - NOT DEFINED", required: true);

        static readonly OctopusJsonRegistration<ReleaseResource> releaseRegistration = RegisterReturnedResponse<ReleaseResource>(HttpStatusCode.OK);

        protected override IResponseProvider ExecuteRegistered(string projectId)
        {
            var version = versionParameter.GetValue(this);

            // A version that is empty or only whitespace stops here, so the query below never runs
            // with a blank value.
            if (string.IsNullOrWhiteSpace(version))
            {
                return versionParameter.BadRequestRegistration().Response();
            }

            // Every space is replaced, so a version that really contains a space would also be
            // looked up with a plus in its place.
            version = CorrectNancyDoubleDecoding(version);

            // The filter uses both project id and version, so the same version string in another
            // project never matches.
            var release = transaction
                .Query<Release>()
                .Where("[ProjectId] = @projectId AND [Version] = @version")
                .Parameter("projectId", projectId)
                .Parameter("version", version).First();

            // The project is loaded only in this failure path, to put a readable name into the
            // error.
            if (release == null)
            {
                var project = transaction.LoadRequired<Project>(projectId);
                throw new ResourceNotFoundException("release " + version + " for project " + project.Name);
            }
            return releaseRegistration.ReturnOctopusJson(this, ResourceMapper.ConvertTo<ReleaseResource>(release, ResourceMapperMode.Database));
        }

        // When requesting the route  api/projects/projects-1/releases/0.2.0/+build+1.7309
        // The release version number is being passed in as 0.2.0/ build 1.7309
        static string CorrectNancyDoubleDecoding(string version)
        {
            return version.Replace(' ', '+');
        }
    }
}
